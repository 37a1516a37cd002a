/*
 * Turns raw tracking packs from the haptic devices into finger-tracking results and streams them
 * back at a fixed rate. A pack arrives through Communication's TrackingMessageReceivedFromSDK
 * event, passes sensor error checks, has its device id mapped to a hand id, and is decoded sample
 * by sample into inputs for Tracking.RunAlgoStep, optionally also forwarding raw sensor JSON.
 * Tracking raises MappingOutputsReady with results, which OnTrackingDataOutputReady uses to send
 * calibration messages and to queue output per hand. A 20 ms timer then pairs the right and left
 * queue heads into one text message. The two static queues are shared across threads and always
 * locked right first, then left; Start must run before packs arrive because it creates the
 * Tracking instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using System.Text;
using Newtonsoft.Json.Linq;
using static QUATELIN.Communication;
using System.Linq;
using QuatelinSDK;

namespace QUATELIN
{
    /// <summary>
    /// Class that handles the tracking from the SDK
    /// </summary>
    public class TrackingBridge
    {

        #region tracking callbacks

        /// <summary>
        /// Hand for the current sample, set in ConvertRawTrackingData just before the algorithm
        /// thread starts; the thread's lambda reads this field when it runs, not when it is
        /// created.
        /// </summary>
        private HAND_SIDE _handSide;
        private Tracking _tracking;


        /// <summary>
        /// Static, so it is shared by every instance and reassigned by each Start call.
        /// </summary>
        public static System.Timers.Timer timerSendTrackingToSDK;
        /// <summary>
        /// Set when a tracking pack for that hand begins conversion and cleared by the first output
        /// queued for that hand afterwards, which is how OnTrackingDataOutputReady knows to drop
        /// older queue entries.
        /// </summary>
        private bool _newDataRight = false;
        private bool _newDataLeft = false;

        // A static queue to serve as a shared buffer
        // The buffer is to have a priority handling, thus the buffer have to 'always' have packs for both hands
        // Eventually, buffer might have 3 pack for each hand,
        // and when a new pack arrives, the buffer is cleared and the new pack is added to the buffer
        private static Queue<TrackingCommons.TrackingOutputPayload> bufferRightHand = new Queue<TrackingCommons.TrackingOutputPayload>();
        /// <summary>
        /// Both queues are also the lock objects: every lock in this class takes bufferRightHand
        /// first, then bufferLeftHand. Keep that order in new code so two threads can never each
        /// hold one queue while waiting for the other.
        /// </summary>
        private static Queue<TrackingCommons.TrackingOutputPayload> bufferLeftHand = new Queue<TrackingCommons.TrackingOutputPayload>();

        public static string firstMacAddress = null;

        /// <summary>
        /// Order matters: the tracking engine is created and subscribed before the buffers are
        /// seeded, and the timer starts last so its first ticks already find three zero payloads
        /// per hand to send.
        /// </summary>
        public void Start()
        {
            //Tracking
            _tracking = new Tracking();
            _tracking.Start();


            // 20 ms interval, so up to 50 paired messages per second.
            timerSendTrackingToSDK = new System.Timers.Timer(20);
            timerSendTrackingToSDK.Elapsed += TimerSendTrackingElapsed;

            _tracking.MappingOutputsReady += OnTrackingDataOutputReady;

            // Without the communication instance no device packs reach this class; the problem is
            // only logged.
            if (Communication._quatelinCommunication != null)
                Communication._quatelinCommunication.TrackingMessageReceivedFromSDK += OnTrackReceivedFromSDK;
            else
                Debug.Log("Communication instance is not available!");

            InitializeTrackingBuffers();

            //Timer activation
            timerSendTrackingToSDK.Start();
        }

        /// <summary>
        /// Resets both queues to three all-zero payloads each, one tagged RIGHT and one tagged
        /// LEFT; the three entries in a queue are the same payload instance.
        /// </summary>
        public static void InitializeTrackingBuffers()
        {


            TrackingCommons.OutputBusMapping emptyOutputBusMapping = new TrackingCommons.OutputBusMapping
            {
                OUTPUT_I = 0, // Initializing struct with default value
                OUTPUT_P = 0,
                OUTPUT_M = 0,
                CALIBRATION_STATUS = 0,
                CALIBRATION_WRONG = 0,
                RESET_TOF_COUNT = 0,
                ABDUCTION_THUMB_Y = 0,
                ABDUCTION_THUMB_X = 0,
                ABDUCTION_THUMB_Z = 0,
                ABDUCTION_INDEX = 0,
                ABDUCTION_MIDDLE = 0,
                PERCENTAGE_CLOSURES = new Vector3(0, 0, 0)
            };
            TrackingCommons.ExternalMappingOutputs emptyExternalMappingOutputs = new TrackingCommons.ExternalMappingOutputs
            {
                outputbus_b = emptyOutputBusMapping

            };
            TrackingCommons.TrackingOutputPayload _trackingOutputPayloadFullZero_dx
                = new TrackingCommons.TrackingOutputPayload
                {
                    FingerTrackingOutputs = emptyExternalMappingOutputs,
                    HandSide = HAND_SIDE.RIGHT
                };

            TrackingCommons.TrackingOutputPayload _trackingOutputPayloadFullZero_sx
                = new TrackingCommons.TrackingOutputPayload
                {
                    FingerTrackingOutputs = emptyExternalMappingOutputs,
                    HandSide = HAND_SIDE.LEFT
                };

            // When both queues exist they are cleared and refilled in place under the usual
            // right-then-left locks, so threads already locking on these objects keep using the
            // same ones; otherwise both are replaced without locking.
            if (bufferRightHand != null && bufferLeftHand != null)
            {
                lock (bufferRightHand)
                {
                    lock (bufferLeftHand)
                    {

                        bufferRightHand.Clear();
                        bufferLeftHand.Clear();

                        // Three entries because the timer dequeues only while a queue holds two or
                        // more: the first two ticks dequeue (3 to 2 to 1), and from then on it
                        // peeks, resending the last zero payload until real output arrives.
                        bufferRightHand.Enqueue(_trackingOutputPayloadFullZero_dx);
                        bufferRightHand.Enqueue(_trackingOutputPayloadFullZero_dx);
                        bufferRightHand.Enqueue(_trackingOutputPayloadFullZero_dx);
                        bufferLeftHand.Enqueue(_trackingOutputPayloadFullZero_sx);
                        bufferLeftHand.Enqueue(_trackingOutputPayloadFullZero_sx);
                        bufferLeftHand.Enqueue(_trackingOutputPayloadFullZero_sx);
                    }
                }
            }
            else
            {
                bufferRightHand = new Queue<TrackingCommons.TrackingOutputPayload>(new[] { _trackingOutputPayloadFullZero_dx , _trackingOutputPayloadFullZero_dx , _trackingOutputPayloadFullZero_dx });
                bufferLeftHand = new Queue<TrackingCommons.TrackingOutputPayload>(new[] { _trackingOutputPayloadFullZero_sx, _trackingOutputPayloadFullZero_sx, _trackingOutputPayloadFullZero_sx });

            }


        }
        /// <summary>
        /// Callback to SDK Tracking Data Handling , called after _trackingServer receive the pack from the SDK
        /// Add the DataPack Message received on the buffer for prioritazing the hand instead of the tracking running loop
        /// </summary>
        /// <param name="externalFingerTrackingInputs"></param>

        public void OnTrackReceivedFromSDK(byte[] externalFingerTrackingInputs, int deviceID)
        {

            // The raising thread waits here until the whole pack has been converted and every
            // algorithm step for it has finished.
            CheckAndRunTracking(externalFingerTrackingInputs, deviceID);


        }

        /// <summary>
        /// IF the pack received is a valid tracking pack then is sent the result to tracking._trackingAlgorithm.RunAlgoStep(input, _handSide);
        /// </summary>
        /// <param name="externalFingerTrackingInputs"></param>
        private void CheckAndRunTracking(byte[] externalFingerTrackingInputs, int deviceID)
        {
            // The header is read at bytes 1, 4 and 5, so anything shorter than six bytes is
            // dropped before any error accounting.
            if (externalFingerTrackingInputs == null || externalFingerTrackingInputs.Length < 6)
            {
                return;
            }

            // Byte 5 holds sensor error flags; they are checked for every pack of six or more
            // bytes, tracking or not, and with the device id as received, before it is remapped to
            // a hand below.
            byte errors = externalFingerTrackingInputs[5];
            bool[] errors_bits = Utils.GetBitArray(errors);
            bool checkSensorError = TrackingCommons.CheckErrorsSensorDiagMask(errors, errors_bits, deviceID);
            TrackingCommons.CheckConsecutiveTrackingError(checkSensorError, deviceID, deviceID == 0, errors, externalFingerTrackingInputs);

            // From here deviceID means hand id, 0 right and 1 left as in HAND_SIDE. Example: if
            // the first device is worn on the left, its packs (id 0) become id 1 and fill the left
            // queue.
            if(deviceID == 0)
            {
                if(ActuationCommons.firstTouchDIVER.handSide == HAND_SIDE.LEFT){
                    deviceID = 1; //swap device id to always send packs to left hand together when handSide of the DIVER is LEFT
                }

            }
            else
            {
                // Any id other than 0 is handled as the second device.
                if (ActuationCommons.secondTouchDIVER.handSide == HAND_SIDE.RIGHT)
                {
                    deviceID = 0; //swap device id to always send packs to right hand together when handSide of the DIVER is RIGHT
                }
            }

            //check if the pack is about tracking and NOT about device status
            if (externalFingerTrackingInputs[1] == (byte)MESSAGE.Tracking)
            {
                // Only packs whose byte 1 equals MESSAGE.Tracking (15) are decoded; all other
                // packs stop after the error checks.
                if (deviceID == 0)
                {
                    // Set before conversion so the first output for this hand replaces, rather
                    // than appends to, what is already queued.
                    _newDataRight = true;
                    object lockObjectRight = new object();
                    // Started and then joined at once, so conversion runs at highest priority on a
                    // separate thread while this caller waits for it to finish.
                    Thread threadTKRight = new Thread(() =>
                    {
                        lock (lockObjectRight)
                        {
                            
                            ConvertRawTrackingData(externalFingerTrackingInputs, deviceID);

                        }
                    });

                    threadTKRight.Priority = System.Threading.ThreadPriority.Highest;

                    threadTKRight.Start();
                    threadTKRight.Join();
                }
                else
                {

                    // Same path as the right hand, for hand id 1.
                    _newDataLeft = true;
                    object lockObjectLeft = new object();
                    Thread threadTKLeft = new Thread(() =>
                    {
                        lock (lockObjectLeft)
                        {
                            ConvertRawTrackingData(externalFingerTrackingInputs, deviceID);

                        }
                    });

                    threadTKLeft.Priority = System.Threading.ThreadPriority.Highest;

                    threadTKLeft.Start();
                    threadTKLeft.Join();

                }

            }
        }

        /// <summary>
        /// Build from the Pkt received the correct TrackingPack to be sent to tracking._trackingAlgorithm
        /// </summary>
        /// <param name="dataPack"> array of byte that make the entire pack received</param>
        /// <param name="Id">handeness</param>
        private void ConvertRawTrackingData(byte[] dataPack, int Id)
        {
          
            // Taken once per pack; the per-sample timestamps of raw data messages are offsets from
            // this value.
            long EpochNow = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            if (dataPack == null || dataPack.Length < 6)
            {
                return;
            }

            // Byte 4 is the sample count the pack claims to carry.
            byte NumPack = dataPack[4];
            // One sample is 53 bytes: a timestamp byte, then four blocks of 13 (six accelerometer
            // bytes, six gyroscope bytes, one ToF byte) for the idx, mid, pin and wrist data.
            int SampleSize = 53;
            // Capping by the bytes actually present keeps every read inside the array. Example: a
            // 112-byte pack claiming 3 samples has (112 - 6) / 53 = 2 complete samples, so only 2
            // are decoded.
            int packCount = Math.Min(NumPack, (dataPack.Length - 6) / SampleSize);

            for (int i = 0; i < packCount; i++)
            {

                TrackingCommons.ExternalFingerTrackingInputs input;
                TrackingData idx_ImuData = new TrackingData();
                TrackingData mid_ImuData = new TrackingData();
                TrackingData pin_ImuData = new TrackingData();
                TrackingData wri_ImuData = new TrackingData();


                // Sample i starts at 6 + 53 * i; for i = 1 that is byte 59, and its first block
                // begins at byte 60.
                int TimeStamp = dataPack[6 + i * SampleSize];

                // 1) acceleration Unit conversion from [raw] to [g]: X*2*FS_sensor_Divider/2^(bitWidth)= X*0.000122 (sensor 2g 16bit)
                idx_ImuData.accelX = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[7 + i * SampleSize], dataPack[8 + i * SampleSize]));
                // Each axis is two consecutive bytes, lower index first, read as a signed 16-bit
                // value. Example: raw 8192 gives 8192 * 0.000122, about 0.999 g.
                idx_ImuData.accelY = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[9 + i * SampleSize], dataPack[10 + i * SampleSize]));
                idx_ImuData.accelZ = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[11 + i * SampleSize], dataPack[12 + i * SampleSize]));

                // 2) Gyroscope  Unit conversion from [raw] to [dps]:X*2000/2^(bitWidth) = X*0.07 (sensor 1000dps 16bit)
                idx_ImuData.gyroX = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[13 + i * SampleSize], dataPack[14 + i * SampleSize]));
                // Example: raw -1000 gives -1000 * 0.07 = -70 degrees per second.
                idx_ImuData.gyroY = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[15 + i * SampleSize], dataPack[16 + i * SampleSize]));
                idx_ImuData.gyroZ = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[17 + i * SampleSize], dataPack[18 + i * SampleSize]));

                // ToF
                idx_ImuData.TOF = dataPack[19 + i * SampleSize];

                // 1) acceleration Unit conversion from [raw] to [g]: X*2*FS_sensor_Divider/2^(bitWidth)= X*0.000122 (sensor 2g 16bit)
                mid_ImuData.accelX = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[20 + i * SampleSize], dataPack[21 + i * SampleSize]));
                mid_ImuData.accelY = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[22 + i * SampleSize], dataPack[23 + i * SampleSize]));
                mid_ImuData.accelZ = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[24 + i * SampleSize], dataPack[25 + i * SampleSize]));

                // 2) Gyroscope Unit conversion from [raw] to [dps]:X*2000/2^(bitWidth) = X*0.07 (sensor 1000dps 16bit)
                mid_ImuData.gyroX = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[26 + i * SampleSize], dataPack[27 + i * SampleSize]));
                mid_ImuData.gyroY = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[28 + i * SampleSize], dataPack[29 + i * SampleSize]));
                mid_ImuData.gyroZ = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[30 + i * SampleSize], dataPack[31 + i * SampleSize]));

                // ToF
                mid_ImuData.TOF = dataPack[32 + i * SampleSize];

                // 1) acceleration Unit conversion from [raw] to [g]: X*2*FS_sensor_Divider/2^(bitWidth)= X*0.000122 (sensor 2g 16bit)
                pin_ImuData.accelX = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[33 + i * SampleSize], dataPack[34 + i * SampleSize]));
                pin_ImuData.accelY = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[35 + i * SampleSize], dataPack[36 + i * SampleSize]));
                pin_ImuData.accelZ = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[37 + i * SampleSize], dataPack[38 + i * SampleSize]));

                // 2) Gyroscope Unit conversion from [raw] to [dps]:X*2000/2^(bitWidth) = X*0.07 (sensor 1000dps 16bit)
                pin_ImuData.gyroX = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[39 + i * SampleSize], dataPack[40 + i * SampleSize]));
                pin_ImuData.gyroY = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[41 + i * SampleSize], dataPack[42 + i * SampleSize]));
                pin_ImuData.gyroZ = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[43 + i * SampleSize], dataPack[44 + i * SampleSize]));

                // ToF
                pin_ImuData.TOF = dataPack[45 + i * SampleSize];

                //Wrist IMU

                // 1) acceleration Unit conversion from [raw] to [g]: X*2*FS_sensor_Divider/2^(bitWidth)= X*0.000122 (sensor 2g 16bit)
                wri_ImuData.accelX = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[46 + i * SampleSize], dataPack[47 + i * SampleSize]));
                wri_ImuData.accelY = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[48 + i * SampleSize], dataPack[49 + i * SampleSize]));
                wri_ImuData.accelZ = (float)(0.000122 * Utils.ToInt16bitlittleEnd(dataPack[50 + i * SampleSize], dataPack[51 + i * SampleSize]));

                // 2) Gyroscope Unit conversion from [raw] to [dps]:X*2000/2^(bitWidth) = X*0.07 (sensor 1000dps 16bit)
                wri_ImuData.gyroX = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[52 + i * SampleSize], dataPack[53 + i * SampleSize]));
                wri_ImuData.gyroY = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[54 + i * SampleSize], dataPack[55 + i * SampleSize]));
                wri_ImuData.gyroZ = (float)(0.07 * Utils.ToInt16bitlittleEnd(dataPack[56 + i * SampleSize], dataPack[57 + i * SampleSize]));

                // ToF
                wri_ImuData.TOF = dataPack[58 + i * SampleSize];

                // When raw forwarding is on, every decoded sample is also sent as a JSON raw-data
                // message before its algorithm step.
                if (Communication.rawData2Client)
                {
                    HAND_SIDE handSide = (Id == 0) ? HAND_SIDE.RIGHT : HAND_SIDE.LEFT;
                    // Samples are stamped 20 ms apart starting from EpochNow, so sample 2 gets
                    // EpochNow + 40 ms.
                    DateTime dateTime = DateTimeOffset.FromUnixTimeMilliseconds(EpochNow + 20 * i).DateTime; //dateTime contains timestamp at ms ==> this is the one to use
                    Messages.RawDataMessage rDataMsg = QuatelinSdkProtocol.GenerateRawSensorData(handSide, dateTime, idx_ImuData, mid_ImuData, pin_ImuData, wri_ImuData);
                    string jsonRDataMsg = MessageSerializer.Serialize(rDataMsg);

                    _quatelinCommunication.SendMessageToSDK(jsonRDataMsg);

                }



                // A fresh input per sample; it is captured by the algorithm thread's lambda below.
                input = new TrackingCommons.ExternalFingerTrackingInputs();

                // Pairing used here: idx_ImuData feeds the DitaleI fields, mid_ImuData the DitaleP
                // fields and pin_ImuData the DitaleM fields; the wrist block feeds the Bracciale
                // fields, and its ToF byte is not part of the input.
                input.inputsbus_b.Accel_DitaleI.x = idx_ImuData.accelX;
                input.inputsbus_b.Accel_DitaleI.y = idx_ImuData.accelY;
                input.inputsbus_b.Accel_DitaleI.z = idx_ImuData.accelZ;
                input.inputsbus_b.Gyro_DitaleI.x = idx_ImuData.gyroX;
                input.inputsbus_b.Gyro_DitaleI.y = idx_ImuData.gyroY;
                input.inputsbus_b.Gyro_DitaleI.z = idx_ImuData.gyroZ;
                input.inputsbus_b.TofI = idx_ImuData.TOF;

                input.inputsbus_b.Accel_DitaleP.x = mid_ImuData.accelX;
                input.inputsbus_b.Accel_DitaleP.y = mid_ImuData.accelY;
                input.inputsbus_b.Accel_DitaleP.z = mid_ImuData.accelZ;
                input.inputsbus_b.Gyro_DitaleP.x = mid_ImuData.gyroX;
                input.inputsbus_b.Gyro_DitaleP.y = mid_ImuData.gyroY;
                input.inputsbus_b.Gyro_DitaleP.z = mid_ImuData.gyroZ;
                input.inputsbus_b.TofP = mid_ImuData.TOF;


                input.inputsbus_b.Accel_DitaleM.x = pin_ImuData.accelX;
                input.inputsbus_b.Accel_DitaleM.y = pin_ImuData.accelY;
                input.inputsbus_b.Accel_DitaleM.z = pin_ImuData.accelZ;
                input.inputsbus_b.Gyro_DitaleM.x = pin_ImuData.gyroX;
                input.inputsbus_b.Gyro_DitaleM.y = pin_ImuData.gyroY;
                input.inputsbus_b.Gyro_DitaleM.z = pin_ImuData.gyroZ;
                input.inputsbus_b.TofM = pin_ImuData.TOF;


                input.inputsbus_b.Accel_Bracciale.x = wri_ImuData.accelX;
                input.inputsbus_b.Accel_Bracciale.y = wri_ImuData.accelY;
                input.inputsbus_b.Accel_Bracciale.z = wri_ImuData.accelZ;
                input.inputsbus_b.Gyro_Bracciale.x = wri_ImuData.gyroX;
                input.inputsbus_b.Gyro_Bracciale.y = wri_ImuData.gyroY;
                input.inputsbus_b.Gyro_Bracciale.z = wri_ImuData.gyroZ;


                // Hand 0 takes its closure percentages from Tracking._PERCENTAGE_CLOSURES, any
                // other id from the _SX variant.
                if (Id == 0)
                {
                    input.inputsbus_b.ID_Hand = 0;
                    input.inputsbus_b.PERCENTAGE_CLOSURES = Tracking._PERCENTAGE_CLOSURES;
                }
                else
                {
                    input.inputsbus_b.ID_Hand = 1;
                    input.inputsbus_b.PERCENTAGE_CLOSURES = Tracking._PERCENTAGE_CLOSURES_SX;
                }
                // All four filter betas get the same MadgwickBeta value.
                input.inputsbus_b.Beta_Wrist = TrackingCommons.MadgwickBeta;
                input.inputsbus_b.Beta_Thumb = TrackingCommons.MadgwickBeta;
                input.inputsbus_b.Beta_Index = TrackingCommons.MadgwickBeta;
                input.inputsbus_b.Beta_Middle = TrackingCommons.MadgwickBeta;


                if (Id == 0)
                {
                    _handSide = HAND_SIDE.RIGHT;
                }
                else
                {
                    _handSide = HAND_SIDE.LEFT;
                }


                object lockObjectAlgoStep = new object();
                 
                // Each sample's algorithm step runs on its own highest-priority thread and is
                // joined before the next sample is built, so the steps for one pack run strictly
                // in sample order.
                Thread t_RunTrack = new Thread(() =>
                {
                    lock (lockObjectAlgoStep)
                    {
                        _tracking.RunAlgoStep(input, _handSide);
                    }
                });

                t_RunTrack.Priority = System.Threading.ThreadPriority.Highest;

                t_RunTrack.Start();
                t_RunTrack.Join();   


            }

        }

        /// <summary>
        /// called after the computation of the tracking from Algo
        /// Add the TrackingPack output on the buffer that after it is managed in TimerSendTrackingElapsed
        /// </summary>
        /// <param name="args">1 left / 0 right and the float closure for fingers</param>

        private void OnTrackingDataOutputReady(Tracking.MappingOutputsReadyEventArgs args)
        {

            // When the communication instance is missing the output is only logged, so nothing is
            // queued.
            if (_quatelinCommunication != null)
            {
                //we have calculated for each hand the closures so have to send both packs with 
                //right and left hand closures once ready
                //we need to keep the buffer sent to SDK consist for each time of 2 pack with last calculated 

                TrackingCommons.TrackingOutputPayload currentPayload = new TrackingCommons.TrackingOutputPayload
                {
                    FingerTrackingOutputs = args.Data,
                    HandSide = args.handSide
                };

                TrackingCommons.ExternalMappingOutputs currentOutputData =
                    currentPayload.FingerTrackingOutputs;

                // Reaching STATE_RUN on either hand sets the stop-calibration flags and clears the
                // start-calibration flags for both hands.
                if (currentOutputData.outputbus_b.CALIBRATION_STATUS == QuatelinSdkConstants.Calibration.STATE_RUN)
                {
                    TrackingCommons.StopReceivingStopCalibration_dx = true;
                    TrackingCommons.StopReceivingStopCalibration_sx = true;
                    TrackingCommons.StopReceivingStartCalibration_dx = false;
                    TrackingCommons.StopReceivingStartCalibration_sx = false;

                }


                //send a message to client only for calibration status change
                //send the communication before to never SUBSCRIBE to EnableCalibrationQueries this middleware instance
                if (args.handSide == HAND_SIDE.RIGHT)
                {
                    // RESET_TOF_COUNT is passed as resetDoneState; resetWarningState keeps its
                    // default of 0.
                    ManageClientCalibrationMessage(HAND_SIDE.RIGHT,
                        currentPayload.FingerTrackingOutputs.outputbus_b.CALIBRATION_STATUS,
                    currentPayload.FingerTrackingOutputs.outputbus_b.CALIBRATION_WRONG,
                    currentPayload.FingerTrackingOutputs.outputbus_b.RESET_TOF_COUNT);

                }
                else
                {
                    ManageClientCalibrationMessage(HAND_SIDE.LEFT,
                        currentPayload.FingerTrackingOutputs.outputbus_b.CALIBRATION_STATUS,
                        currentPayload.FingerTrackingOutputs.outputbus_b.CALIBRATION_WRONG,
                        currentPayload.FingerTrackingOutputs.outputbus_b.RESET_TOF_COUNT);
                }

                //initial status check warn subscribed client if the calibration gone wrong
                byte lastCalibrationStatus = args.handSide == HAND_SIDE.RIGHT ? TrackingCommons.lastCalibrationStatus_dx : TrackingCommons.lastCalibrationStatus_sx;
                // Both branches fire only on the output where this hand's status changes into
                // STATE_RUN: CALIBRATION_WRONG equal to 1 sets lastCalibrationGoneWrong and
                // firstSession to true, any other value sets both to false. While the status stays
                // the same, neither flag is touched.
                if (!(lastCalibrationStatus.Equals(
                   currentPayload.FingerTrackingOutputs.outputbus_b.CALIBRATION_STATUS)) &&
                    currentOutputData.outputbus_b.CALIBRATION_STATUS == QuatelinSdkConstants.Calibration.STATE_RUN
                    && currentOutputData.outputbus_b.CALIBRATION_WRONG.Equals((Byte)1)
                   )
                {
                    TrackingCommons.lastCalibrationGoneWrong = true;
                    TrackingCommons.firstSession = true;
                }
                else if (!(lastCalibrationStatus.Equals(
                   currentPayload.FingerTrackingOutputs.outputbus_b.CALIBRATION_STATUS))
                   && currentOutputData.outputbus_b.CALIBRATION_STATUS == QuatelinSdkConstants.Calibration.STATE_RUN
                   && !currentOutputData.outputbus_b.CALIBRATION_WRONG.Equals((Byte)1))
                {
                    TrackingCommons.lastCalibrationGoneWrong = false;
                    TrackingCommons.firstSession = false;
                }




                // Set to true the first time a status of 1 is seen; nothing in this class sets it
                // back.
                if (currentOutputData.outputbus_b.CALIBRATION_STATUS.Equals((Byte)1)
                    && !TrackingCommons.calibrationStartedSent)
                {
                    //if the callibration have failed the start session button is sent
                    TrackingCommons.calibrationStartedSent = true;

                }


                // Stored only after the comparisons above, which need the previous value to detect
                // a change.
                if (args.handSide == HAND_SIDE.RIGHT)
                    TrackingCommons.lastCalibrationStatus_dx = currentPayload.FingerTrackingOutputs.outputbus_b.CALIBRATION_STATUS;
                else
                    TrackingCommons.lastCalibrationStatus_sx = currentPayload.FingerTrackingOutputs.outputbus_b.CALIBRATION_STATUS;

                lock (bufferRightHand)
                {
                    lock (bufferLeftHand)
                    {
                        // Outputs are queued only when remote_algo_activated is set; otherwise
                        // they are dropped and the timer keeps sending what the queues already
                        // hold.
                        if (TrackingCommons.remote_algo_activated)
                        {
                            if (args.handSide == HAND_SIDE.RIGHT)
                            {
                                // Example: for a pack of three samples whose steps each report
                                // right-hand output, the first output clears the queue and leaves
                                // one entry, and the next two append, leaving three entries for
                                // the timer to drain in order.
                                if (_newDataRight)
                                {
                                    bufferRightHand.Clear();
                                    bufferRightHand.Enqueue(currentPayload);
                                    _newDataRight = false;
                                }
                                else
                                {
                                    bufferRightHand.Enqueue(currentPayload);
                                }
                            }
                            else if (args.handSide == HAND_SIDE.LEFT)
                            {
                                if (_newDataLeft)
                                {
                                    bufferLeftHand.Clear();
                                    bufferLeftHand.Enqueue(currentPayload);
                                    _newDataLeft = false;
                                }
                                else
                                {
                                    bufferLeftHand.Enqueue(currentPayload);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                Debug.LogError("Communication instance is not available!");
            }
        }

        /// <summary>
        /// called from the Client versios of the algorithm
        /// is required to send a message to the sdk about the callibration status
        /// to enable the PasCallibraer deviceID
        /// </summary>
        /// <param name="data"></param>
        private void SendTrackingData(string data)
        {
            // Passes the text unchanged to the communication instance.
            _quatelinCommunication.SendMessageToSDK(data);
        }

        /// <summary>
        /// format the string message to contains the tracking data for both hand from payloadRight and payloadLeft
        /// </summary>
        /// <param name="payloadRight"></param>
        /// <param name="payloadLeft"></param>
        /// <returns></returns>
        private string PrepareMessageForSDK(object payloadRight, object payloadLeft)
        {
            // The result has the form "Tracking:TrackType1:" followed by eight ':'-separated
            // decimal numbers, right hand first (OUTPUT_I, OUTPUT_P, thumb, OUTPUT_M), then the
            // left hand in the same order, and a closing '~'. Both arguments must be
            // TrackingOutputPayload instances, since the as casts give null otherwise.
            string Tracking = "";
            TrackingCommons.TrackingOutputPayload _payloadRight = payloadRight as TrackingCommons.TrackingOutputPayload;
            TrackingCommons.TrackingOutputPayload _payloadLeft = payloadLeft as TrackingCommons.TrackingOutputPayload;


            Byte right_index = _payloadRight.FingerTrackingOutputs.outputbus_b.OUTPUT_I;
            Tracking += right_index.ToString() + ":";

            Byte right_pinky = _payloadRight.FingerTrackingOutputs.outputbus_b.OUTPUT_P;
            Tracking += right_pinky.ToString() + ":";

            // The thumb value is rescaled by Map2Interval from the 0 to 1 range to 0 to 255, and
            // the int cast drops any fraction.
            int right_thumb_x = (int)TrackingCommons.Map2Interval(_payloadRight.FingerTrackingOutputs.outputbus_b.ABDUCTION_THUMB_X, 0.0f, 1.0f, 0.0f, 255.0f);
            Tracking += right_thumb_x.ToString() + ":";

            Byte right_middle = _payloadRight.FingerTrackingOutputs.outputbus_b.OUTPUT_M;
            Tracking += right_middle.ToString() + ":";

            Byte left_index = _payloadLeft.FingerTrackingOutputs.outputbus_b.OUTPUT_I;
            Tracking += left_index.ToString() + ":";

            Byte left_pinky = _payloadLeft.FingerTrackingOutputs.outputbus_b.OUTPUT_P;
            Tracking += left_pinky.ToString() + ":";

            int left_thumb_x = (int)TrackingCommons.Map2Interval(_payloadLeft.FingerTrackingOutputs.outputbus_b.ABDUCTION_THUMB_X, 0.0f, 1.0f, 0.0f, 255.0f);
            Tracking += left_thumb_x.ToString() + ":";

            Byte left_middle = _payloadLeft.FingerTrackingOutputs.outputbus_b.OUTPUT_M;
            Tracking += left_middle.ToString();

            // The '~' terminator closes the message, the same way ComposeCalibrationMessage ends
            // its text.
            Tracking = "Tracking:TrackType1:" + Tracking + "~";

            return Tracking;

        }


        /// <summary>
        /// Manage the ClientCalibration message on SDK for each hand
        /// </summary>
        /// <param name="handSide"></param>
        /// <param name="calibrationStatus"></param>
        /// <param name="calibrationResult"></param>
        /// <param name="resetDoneState"></param>
        /// <param name="resetWarningState"></param>
        public void ManageClientCalibrationMessage(HAND_SIDE handSide, int calibrationStatus, int calibrationResult, int resetDoneState = 0, int resetWarningState = 0)
        {
            // Per hand, two rules hold: a CalibrationStatus message goes out only when the status
            // differs from the last one stored for that hand, and a CalibrationResult message goes
            // out once, the first time the status equals STATE_RUN. Example: outputs A, A,
            // STATE_RUN, STATE_RUN (A being another status) send at most one status message for A,
            // then one status message and one result at the change into STATE_RUN, and nothing for
            // the repeat.
            string msg;

            if (handSide == HAND_SIDE.RIGHT)
            {
                if (!(TrackingCommons.prevCalibrationState_dx == calibrationStatus))
                {
                    _quatelinCommunication.SendMessageToSDK(QuatelinSdkProtocol.ComposeCalibrationMessage(handSide, "CalibrationStatus", calibrationStatus));
                    Debug.Log("Calibration Status: " + calibrationStatus);
                }
                TrackingCommons.prevCalibrationState_dx = calibrationStatus;

                // Nothing in this class clears sendCalibrationResult_dx, so a later calibration on
                // this hand sends no new result while the flag stays set.
                if (!TrackingCommons.sendCalibrationResult_dx && (calibrationStatus == QuatelinSdkConstants.Calibration.STATE_RUN))
                {
                    _quatelinCommunication.SendMessageToSDK(QuatelinSdkProtocol.ComposeCalibrationMessage(handSide, "CalibrationResult", calibrationResult));
                    TrackingCommons.sendCalibrationResult_dx = true;
                    Debug.Log("Calibration Status: " + calibrationStatus);
                }
            }
            else
            {
                // Same rules for the left hand, using the _sx state.
                if (!(TrackingCommons.prevCalibrationState_sx == calibrationStatus))
                {
                    msg = QuatelinSdkProtocol.ComposeCalibrationMessage(handSide, "CalibrationStatus", calibrationStatus);
                    _quatelinCommunication.SendMessageToSDK(msg);
                    Debug.Log("Calibration Status: " + calibrationStatus);

                }
                TrackingCommons.prevCalibrationState_sx = calibrationStatus;
                if (!TrackingCommons.sendCalibrationResult_sx && (calibrationStatus == QuatelinSdkConstants.Calibration.STATE_RUN))
                {
                    msg = QuatelinSdkProtocol.ComposeCalibrationMessage(handSide, "CalibrationResult", calibrationResult);
                    _quatelinCommunication.SendMessageToSDK(msg);
                    TrackingCommons.sendCalibrationResult_sx = true;
                    Debug.Log("Calibration Status: " + calibrationResult);
                }

            }
        }

        /// <summary>
        /// method to build the ClientCalibration message nto bytearray inro the specific char istead of int for the SDK
        /// </summary>
        /// <param name="handSide"></param>
        /// <param name="packName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static byte[] ComposeCalibrationMessage(HAND_SIDE handSide, string packName, int value)
        {
            // The text form is packName:side:value~ in ASCII, where side is "1" for RIGHT and "0"
            // for LEFT, the reverse of HAND_SIDE's numbers. Example: LEFT, "CalibrationStatus", 3
            // gives "CalibrationStatus:0:3~".
            string txt = packName + ":";

            txt += handSide == HAND_SIDE.RIGHT ? "1" : "0";

            txt += ":";

            txt += value;
            txt += "~";
            byte[] msg = Encoding.ASCII.GetBytes(txt);

            return msg;
        }
        /// <summary>
        /// each xx ms send the last tracking pack orderly, the buffer produced from the tacking algo is a FiFo buffer while the SDK expect to be send with this timer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimerSendTrackingElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a timer thread every 20 ms and takes both locks in the standard order, so it
            // never sees a queue halfway through an update.
            TrackingCommons.TrackingOutputPayload _trackingOutputPayloadRight = new TrackingCommons.TrackingOutputPayload();
            TrackingCommons.TrackingOutputPayload _trackingOutputPayloadLeft = new TrackingCommons.TrackingOutputPayload();
            lock (bufferRightHand)
            {
                lock (bufferLeftHand)
                {


                    // A tick is skipped unless both hands have something queued, so every message
                    // carries a right and a left payload.
                    if (bufferRightHand.Count < 1 || bufferLeftHand.Count < 1)
                    {
                        return;
                    }

                    // Dequeue only while two or more entries remain, otherwise peek: the last
                    // payload never leaves the queue and is resent on each tick until newer output
                    // arrives. Example: counts of 3, 2 and 1 become 2, 1 and then stay at 1.
                    _trackingOutputPayloadRight = bufferRightHand.Count < 2 ? bufferRightHand.Peek() : bufferRightHand.Dequeue();
                    _trackingOutputPayloadLeft = bufferLeftHand.Count < 2 ? bufferLeftHand.Peek() : bufferLeftHand.Dequeue();


                    // The message is built and sent while both locks are still held.
                    string newMessage = PrepareMessageForSDK(_trackingOutputPayloadRight, _trackingOutputPayloadLeft);

                    SendTrackingData(newMessage);
                }
            }
        }


        #endregion tracking callbacks


    }
}
