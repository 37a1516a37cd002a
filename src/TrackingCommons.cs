/*
 * Collects the shared pieces of the tracking pipeline. These are the native library name used by
 * every import, static flags and counters that keep calibration and error state per hand or device
 * across calls, helpers that combine per-hand values and watch sensor errors, and the structs
 * passed by reference to the native tracking and mapping functions. The state fields are plain
 * statics, so every reader and writer shares one copy. Error checks feed the device status through
 * Status and the logger, and a long run of bad packs disconnects the device.
 */
using System;
using UnityEngine;


namespace QUATELIN
{
    public class TrackingCommons
    {

        /// <summary>
        /// Carriers that pair raw tracking input bytes with a device id, and mapping outputs with a
        /// hand side.
        /// </summary>
        public class TrackingInputPayload
        {
            public byte[] FingerTrackingInputs { get; set; }
            public int DeviceID { get; set; }

        }

        public class TrackingOutputPayload
        {
            public TrackingCommons.ExternalMappingOutputs FingerTrackingOutputs { get; set; }
            public HAND_SIDE HandSide { get; set; }
        }
       
        #region Variables and Constants
        /// <summary>
        /// Every import in Tracking names this library.
        /// </summary>
        public const string DllNameFingerTracking = "tracking";
        public static bool                   remote_algo_activated            = false;
        public static bool                   sendCalibrationResult_dx         = false;
        public static bool                   sendCalibrationResult_sx         = false;
        public static bool                   sendResetWarning_dx              = false;
        public static int                    prevCalibrationState_dx          = -1;
        public static int                    prevResetEvent_dx                = -1;
        public static int                    prevWarningValue_dx              = -1;
        public static bool                   sendResetWarning_sx              = false;
        public static int                    prevCalibrationState_sx          = -1;
        public static int                    prevResetEvent_sx                = -1;
        public static int                    prevWarningValue_sx              = -1;
        public static bool                   calibrationStartedSent           = false;
        public static byte                   lastCalibrationStatus_dx         = 1; //1 === idle
        public static byte                   lastCalibrationStatus_sx         = 1; //1 === idle
        public static bool                   lastCalibrationGoneWrong         = false;
        public static bool                   firstSession                     = true;
        public static bool                   StopReceivingStopCalibration_dx  = false;
        public static bool                   StopReceivingStopCalibration_sx  = false;
        public static bool                   StopReceivingStartCalibration_dx = false;
        public static bool                   StopReceivingStartCalibration_sx = false;
        public static float                  _timer_Interval                  = 30;
        public const  float                  MadgwickBeta                     = 0.03f;

        /// <summary>
        /// One counter per device, indexed by deviceID, so only ids 0 and 1 are valid for
        /// CheckConsecutiveTrackingError.
        /// </summary>
        public static int[]                  consecutiveErrors                = new int[2] { 0, 0 };
        public static int                    toleratedConsecutiveErrors       = 10;
        public static string                 errorMessage                     = "";

        public static ImuSampleRate          _imuSampleRate_Standalone        = ImuSampleRate.LOW; // aka 30 fps
        #endregion
        /// <summary>
        /// Linear rescale: 5 in [0, 10] mapped onto [0, 100] gives 0 + (100 / 10) * 5 = 50. Inputs
        /// outside the source range extrapolate rather than clamp, and equal input_start and
        /// input_end make the float division yield infinity or NaN without throwing.
        /// </summary>
        public static float Map2Interval(float input, float input_start, float input_end, float output_start, float output_end)
        {
            float output = output_start + ((output_end - output_start) / (input_end - input_start)) * (input - input_start);
            return output;
        }

        #region Tracking Utilities
        /// <summary>
        /// Splits both strings on colons and adds them token by token, so "1:2" and "3:4" give sums
        /// of 4 and 6 before Utils.FloatToString formats them. The right-hand string sets the token
        /// count: extra left tokens are ignored, and fewer left tokens make the indexing throw.
        /// </summary>
        public static string PrepareMessageForSDK(string string_dx, string string_sx)
        {
            string[] valuesRight = string_dx.Split(':');
            string[] valuesLeft = string_sx.Split(':');
            string[] summedValues = new string[valuesRight.Length];

            for (int i = 0; i < valuesRight.Length; i++)
            {
                float sum = Utils.ParseFloat(valuesRight[i], 0f) + Utils.ParseFloat(valuesLeft[i], 0f);
                summedValues[i] = Utils.FloatToString(sum);
            }

            return string.Join(":", summedValues);
        }

        /// <summary>
        /// Device 0 selects the first device and any other id selects the second. Bit 0 is never
        /// read; bits 2–3 count only while isSlave2Connected, bits 4–5 only while isSlave1Connected
        /// and bits 6–7 only while isMasterConnected, so a set bit from an unconnected module
        /// raises nothing. The raw mask byte is used only for the logged hex text.
        /// </summary>
        public static bool CheckErrorsSensorDiagMask(byte diagMaskByte, bool[] bitDiagMask, int deviceId)
        {
            StatusDevices.Device device = deviceId == 0 ? Status._statusDevices.firstDevice : Status._statusDevices.secondDevice;
            bool hasError = false;

            for (int bit = 1; bit < bitDiagMask.Length; bit++)
            {
                switch (bit)
                {
                    case 2:
                    case 3:
                        if (device.isSlave2Connected && bitDiagMask[bit]) hasError = true;
                        break;
                    case 4:
                    case 5:
                        if (device.isSlave1Connected && bitDiagMask[bit]) hasError = true;
                        break;
                    case 6:
                    case 7:
                        if (device.isMasterConnected && bitDiagMask[bit]) hasError = true;
                        break;
                    default:
                        hasError = false;
                        break;
                }
            }

            if (hasError)
                QuatelinLogger.Log(LogLevel.ERROR, PackTag.RES, Utils.hexToString(new byte[] { diagMaskByte }), (DeviceID)deviceId, PackDescription.None);

            return hasError;
        }

        /// <summary>
        /// A good pack resets the device's counter and a bad one increments it. With the tolerance
        /// at 10, the eleventh bad pack in a row makes the count 11, which exceeds it. Status is
        /// then set and broadcast, the mask and pack are logged, the device is disconnected,
        /// errorMessage names the side, and the counter restarts at 0, so another eleven bad packs
        /// are needed to trigger again.
        /// </summary>
        public static void CheckConsecutiveTrackingError(bool errorTrackingPack, int deviceID, bool isRight, byte sensorDiagMask, byte[] dataPack)
        {
            if (!errorTrackingPack)
                consecutiveErrors[deviceID] = 0;
            else
                consecutiveErrors[deviceID]++;

            if (consecutiveErrors[deviceID] > toleratedConsecutiveErrors)
            {
                Status.SetStatusCode(StatusCode.CONSECUTIVE_TRACKING_ERRORS);
                Status.NotifyStatus(false);

                string maskString = Utils.hexToString(new byte[] { sensorDiagMask });
                string packString = Utils.logHexPack(dataPack);
                string logMessage = "10 Consecutive errors! Device disconnected! (" + maskString + ") : " + packString;
                QuatelinLogger.Log(LogLevel.ERROR, PackTag.RES, logMessage, (DeviceID)deviceID, PackDescription.None);

                Status.DisconnectDevice(deviceID);
                errorMessage = "Error with " + (isRight ? "right" : "left") + " bracelet";
                consecutiveErrors[deviceID] = 0;
            }
        }

        public static void ResetTrackingAlgorithm()
        {
            remote_algo_activated = false;
            TrackingBridge.InitializeTrackingBuffers();
        }
        #endregion

        #region Calibration
        /// <summary>
        /// These structs go by ref to the native functions, and C# lays struct fields out
        /// sequentially by default. Field order, types and count here therefore form the memory
        /// layout the library reads and writes, and reordering or adding a field changes what it
        /// sees.
        /// </summary>
        public struct ExternalMappingOutputs
        {
            public OutputBusMapping outputbus_b;
        };

        public struct OutputBusMapping
        {
            public byte OUTPUT_I;
            public byte OUTPUT_P;
            public byte OUTPUT_M;
            public byte CALIBRATION_STATUS;
            public byte CALIBRATION_WRONG;
            public byte RESET_TOF_COUNT;
            public float ABDUCTION_THUMB_Y;
            public float ABDUCTION_THUMB_X;
            public float ABDUCTION_THUMB_Z;
            public float ABDUCTION_INDEX;
            public float ABDUCTION_MIDDLE;
            public Vector3 PERCENTAGE_CLOSURES;
        };

        public struct ExternalMappingInputs
        {
            public InputsBusMapping inputsbus_b;
        };

        /// <summary>
        /// Holds the same fields as OutputBusFingerTracking plus HAND_MODEL, which lets
        /// Tracking.AssignInputs copy one into the other field by field.
        /// </summary>
        public struct InputsBusMapping
        {
            public Vector4 QUATERNION_WRIST_INDEX;
            public Vector4 QUATERNION_WRIST_MIDDLE;
            public Vector4 QUATERNION_WRIST_THUMB;
            public Vector4 QUATERNION_INDEX;
            public Vector4 QUATERNION_MIDDLE;
            public Vector4 QUATERNION_THUMB;
            public float ID_HAND;
            public float STATUS;
            public float RESET_TH;
            public float HAND_MODEL;
        };


        #endregion

        #region Finger
        public struct ExternalFingerTrackingInputs
        {
            public InputsBusFingerTracking inputsbus_b;
        };

        public struct ExternalFingerTrackingOutputs
        {
            public OutputBusFingerTracking outputbus_b;
        };

        public struct InputsBusFingerTracking
        {
            // The wrist IMU values (accel+gyro)
            public Vector3 Accel_Bracciale;
            public Vector3 Gyro_Bracciale;

            // The proximal IMU values (accel+gyro) and the proximal time of flight
            public Vector3 Accel_DitaleP;
            public Vector3 Gyro_DitaleP;
            public float TofP;

            // Same for the intermediate link
            public Vector3 Accel_DitaleI;
            public Vector3 Gyro_DitaleI;
            public float TofI;

            //same for middle link
            public Vector3 Accel_DitaleM;
            public Vector3 Gyro_DitaleM;
            public float TofM;

            // left or right glove selector
            public float ID_Hand;

            public float Beta_Wrist;
            public float Beta_Thumb;
            public float Beta_Index;
            public float Beta_Middle;
            public Vector3 PERCENTAGE_CLOSURES;

        };

        /// <summary>
        /// Filled by the native tracking step; Tracking reads it through its private getter
        /// imports.
        /// </summary>
        public struct OutputBusFingerTracking
        {
            public Vector4 QUATERNION_WRIST_INDEX;
            public Vector4 QUATERNION_WRIST_MIDDLE;
            public Vector4 QUATERNION_WRIST_THUMB;
            public Vector4 QUATERNION_INDEX;
            public Vector4 QUATERNION_MIDDLE;
            public Vector4 QUATERNION_THUMB;
            public float ID_HAND;
            public float STATUS;
            public float RESET_TH;

        };
        #endregion

    }
}
