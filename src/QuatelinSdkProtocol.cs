/*
 * Builds request packets for the dongle and device, splits and checks response packets, and
 * formats text messages and sensor data objects for a middleware client. Framed requests go
 * through Request, which writes preamble, an ID byte with 111 in its top bits, a two-byte payload
 * length, the payload and an inverted-XOR checksum; the Request* helpers only assemble payloads.
 * Responses take the reverse path: SplitResponses cuts a buffer at each declared length, and
 * QuateLinSDKResponse reuses GetSizeDataPack, the bit readers and ValidateChecksumPack to decode
 * each pack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace QUATELIN
{
    public class QuatelinSdkProtocol
    {
        /// <summary>
        /// Reads the two bytes with BitConverter, so the byte order is the machine's; on
        /// little-endian hosts size_0 is the low byte, e.g. 0x2C,0x01 gives 300. The result is
        /// signed, so values of 0x8000 and up come out negative.
        /// </summary>
        public short GetSizeDataPack(byte size_0, byte size_1)
        {
            byte[] bytes = new byte[] { size_0, size_1 };

            return BitConverter.ToInt16(bytes, 0);
        }

        /// <summary>
        /// XORs bytes 0 through size inclusive and inverts the result, e.g. {0x01,0x02} gives 0x03
        /// then 0xFC. Callers pass the last index to cover, not a count.
        /// </summary>
        public byte ComputePackChecksum(byte[] dataPack, int size)
        {
            byte checksum = 0;
            for (int index = 0; index <= size; ++index)
                checksum ^= dataPack[index];

            return (byte)~checksum;
        }

        public int ConcatenateBytes(byte byteA, byte byteB)
        {
            // Shifts byteA four bits left and ORs byteB in, so the two overlap once byteB reaches
            // 16; Request passes 0b1110, which lands 111 in bits 7 to 5 and leaves bit 4 clear.
            return byteA << 4 | byteB;
        }

        public byte ReadStatusCodeFromByte(byte b)
        {
            // Keeps the top three bits, a value from 0 to 7.
            int valueByte = b >> 5;

            return Convert.ToByte(valueByte);
        }

        public byte ReadPackIdFromByte(byte b)
        {
            // Parses the hex text back to an integer, writes it as eight binary digits and keeps
            // characters 3 to 7, the low five bits when the text is the byte's hex form: 0xE3
            // gives 11100011, then 00011, which is 3.
            string aString = Utils.hexToString(new byte[] { b });
            string convertedByte = Convert.ToString(Convert.ToInt32(aString, 16), 2).PadLeft(8, '0');
            char[] charArray = convertedByte.ToCharArray();
            char[] subArray = new char[5];
            Array.Copy(charArray, 3, subArray, 0, subArray.Length);
            string ret = new string(subArray);
            return Convert.ToByte(ret, 2);
        }

        #region REQUEST API

        public byte[] RequestHandshake()
        {
            // A single byte with no header or checksum, unlike every other request here.
            return new byte[] { 10 };
        }

        public byte[] Request(byte preamble, byte requestPackId, byte[] payload)
        {
            // Header of preamble, ID byte and two size bytes, plus one trailing checksum byte; an
            // empty payload gives a 5-byte packet.
            int requestLength = 5 + payload.Length;
            byte[] packRequest = new byte[requestLength];

            int index = 0;
            packRequest[index++] = preamble;

            // Top three bits are 111 and the low bits hold the ID, so IDs above 0x1F would spill
            // into the fixed bits.
            packRequest[index++] = Convert.ToByte(ConcatenateBytes(0b1110, requestPackId));

            byte[] sizeBytes = BitConverter.GetBytes(payload.Length);
            sizeBytes.Reverse();
            // Indices 0 and 1 are the two low-order bytes of the length in machine order,
            // little-endian on common hosts to match GetSizeDataPack; lengths over 65535 lose
            // their upper bytes.
            packRequest[index++] = sizeBytes[0];
            packRequest[index++] = sizeBytes[1];

            Array.Copy(payload, 0, packRequest, index, payload.Length);
            index += payload.Length;

            // The checksum slot is still zero here, so including it in the XOR range leaves the
            // result unchanged.
            packRequest[index] = ComputePackChecksum(packRequest, packRequest.Length - 1); //valore unsignedCheskSum

            return packRequest;
        }

        public byte[] Request(byte preamble, byte requestPackId)
        {
            return Request(preamble, requestPackId, new byte[] { });
        }

        public byte[] RequestBleScanEnable(bool flagEnable,string deviceName = null)
        {
            byte[] deviceNameBytes = new byte[1];
            // With a name, the payload is the flag, at most seven ASCII characters and a zero
            // byte, e.g. "Glove" gives 1,'G','l','o','v','e',0; otherwise it is the flag byte
            // alone.
            if (flagEnable && deviceName !=null)
            {
                string deviceNameStripped = deviceName.Length <= 7 ? deviceName : deviceName.Substring(0, 7);
                byte[] tempName = Encoding.ASCII.GetBytes(deviceNameStripped);
                deviceNameBytes = new byte[tempName.Length + 2];
                tempName.CopyTo(deviceNameBytes, 1);
            }
            deviceNameBytes[0] = Convert.ToByte(flagEnable ? 1 : 0);
            return Request((byte)PREAMBLE.DONGLE, (byte)RequestPackIdDongle.BLE_SCAN_ENABLE, deviceNameBytes);
        }

        public byte[] RequestGetBleScanList()
        {
            return Request((byte)PREAMBLE.DONGLE, (byte)RequestPackIdDongle.BLE_GET_SCAN_LIST);
        }

        public byte[] RequestGetConnectedDevice()
        {
            return Request((byte)PREAMBLE.DONGLE, (byte)RequestPackIdDongle.BLE_GET_CONNECTED_DEVICES);
        }

        public byte[] RequestSelectDeviceToConnect(byte[] devicesMacAddress)
        {
            return Request((byte)PREAMBLE.DONGLE, (byte)RequestPackIdDongle.BLE_CONNECT_DEVICE, devicesMacAddress);
        }

        public byte[] RequestGetFirmwareRev()
        {
            return Request((byte)PREAMBLE.DONGLE, (byte)RequestPackIdDongle.FW_REV);
        }

        public byte[] RequestReleaseDevice(byte releaseParam, byte[] deviceAddress = null)
        {
            // Payload is releaseParam followed by the address bytes, or releaseParam alone when no
            // address is given.
            byte[] payload = new byte[1];
            if (deviceAddress != null)
            {
                payload = new byte[deviceAddress.Length + 1];
                deviceAddress.CopyTo(payload, 1);
            }
            payload[0] = releaseParam;
            return Request((byte)PREAMBLE.DONGLE, (byte)RequestPackIdDongle.BLE_RELEASE_DEVICE, payload);
        }

        public byte[] RequestGetDeviceStatus()
        {
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.GET_DEVICE_STATUS);
        }

        /// <summary>
        /// Same request ID as RequestConfigParams, but sent with no parameter byte.
        /// </summary>
        public byte[] RequestGetConfigParam_ICO()
        {
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.CONFIG_PARAM);
        }

        public byte[] RequestConnectConfirm()
        {
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.CONNECTION_CONFIRM);
        }

        public byte[] RequestPingDevice(byte[] deviceMacAddress)
        {
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.PING, deviceMacAddress);
        }

        public byte[] RequestEnableRunning(bool flagRun, bool wired, TRACK_DATA_SELECTION trackDataSelection, TRACKING_ALGO_MODE algoMode, HAND_SIDE sideFirstDevice, HAND_SIDE sideSecondDevice)
        {
            byte runningFlag = Convert.ToByte(flagRun ? 1 : 0);
            byte byteAlgoAndMode = ComputeAlgoMask(wired, trackDataSelection, algoMode, sideFirstDevice, sideSecondDevice);

            byte[] requestPayload = new byte[] { runningFlag, byteAlgoAndMode };
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.ENABLE_RUNNING, requestPayload);
        }

        /// <summary>
        /// Packs the options into one byte, BitArray index 0 being the least significant bit when
        /// copied: bit 0 is set for any non-local algorithm, bit 1 for wired, bits 7 and 6 when the
        /// first and second devices are not LEFT, and bits 4 and 5 encode the data selection in
        /// local mode only, staying clear otherwise, as do bits 2 and 3. E.g. local, wired,
        /// ToFRange, first device not LEFT, second LEFT sets bits 1, 4 and 7: 0x92.
        /// </summary>
        private byte ComputeAlgoMask(bool wired, TRACK_DATA_SELECTION trackDataSelection, TRACKING_ALGO_MODE algoMode, HAND_SIDE sideFirstDevice, HAND_SIDE sideSecondDevice)
        {
            var ba = new BitArray(8);

            ba[0] = algoMode != TRACKING_ALGO_MODE.LOCAL;

            ba[1] = wired;


            /*            parametro 1 parametro 2
                            false       false    -->  Send to PD only IMU data and Temperature
                            false       true     -->  Send to PD only raw temperature
                            true        false    -->  Send to PD only TOF
                            true        true     -->  Send to PD only Raw Data
            */




            ba[7] = sideFirstDevice != HAND_SIDE.LEFT;

            ba[6] = sideSecondDevice != HAND_SIDE.LEFT;

            // set the bit if the algo is local
            if (algoMode == TRACKING_ALGO_MODE.LOCAL)
            {
                // byte[0]
                if (trackDataSelection == TRACK_DATA_SELECTION.IMUTemperature)
                {
                    // Send to PD only IMU data and Temperature processed
                    ba[4] = false;
                    ba[5] = false;
                }
                else if (trackDataSelection == TRACK_DATA_SELECTION.ToFRange)
                {
                    // Send to PD only ToF sensor data
                    ba[4] = true;
                    ba[5] = false;
                }
                else if (trackDataSelection == TRACK_DATA_SELECTION.TemperatureSensorRaw)
                {
                    // Send to PD only temperature sensor raw data (DISABLED)
                    ba[4] = false;
                    ba[5] = true;
                }
                else
                {
                    // Send to PD all the sensor data (but Temperature)
                    ba[4] = true;
                    // Any selection not matched above, not just the raw-data one, takes this
                    // branch.
                    ba[5] = true;
                }
            }

            //converto il bitarray nel byte equivalente
            var bytes = new byte[1];
            ba.CopyTo(bytes, 0);
            return bytes[0]; // the computed byte
        }

        public byte[] RequestActAndTrackData(byte[] actDataPack)
        {
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.ACT_AND_TRACK_DATA, actDataPack);
        }

        public byte[] RequestStartTextureUpload(int length, byte textureIndex, byte loopable)
        {
            //Send from byte0 ... byte5
            int L_8LSB = length & 0xFF;
            // Only the low 16 bits of length are sent, low byte first; e.g. 500 is 0x01F4 and goes
            // out as 0xF4, 0x01.
            int L_8MSB = (length >> 8) & 0xFF;

            byte[] packPayload = new byte[] { textureIndex, loopable, Convert.ToByte(L_8LSB), Convert.ToByte(L_8MSB), 0, 0 }; // the 2 following bytes are the first block to write

            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.TEXTURE_START, packPayload);
        }

        private byte[] RequestTextureDataUploadPacket(int[] values, int block_SQN, int length, int j)
        {
            // Blocks with a positive sequence number carry 181 values; block 0 carries whatever
            // remains from j to length. Each value and the sequence number must fit in a byte, or
            // Convert.ToByte throws OverflowException.
            int size = block_SQN > 0 ? 181 : length - j;  // all the n NBB x 181 bytes then the last byte 

            byte[] packPayload = new byte[size + 1];

            int index = 0;
            packPayload[index++] = Convert.ToByte(block_SQN);
            for (int i = 0; i < size; i++)
            {
                packPayload[index++] = Convert.ToByte(values[j]);
                j++;
            }
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.TEXTURE_DATA, packPayload);
        }

        public List<byte[]> RequestTextureDataUploadList(int[] values, int block_SQN, int length)
        {
            List<byte[]> ret = new List<byte[]>();
            int j = 0;
            // Sequence numbers count down to 0 while j moves forward 181 values per block, giving
            // block_SQN + 1 packets; e.g. length 400 with block_SQN 2 sends values 0–180, 181–361,
            // then the 38 values 362–399. A negative block_SQN returns an empty list, and length
            // must be at least 181 * block_SQN.
            while (block_SQN >= 0)
            {
                ret.Add(RequestTextureDataUploadPacket(values, block_SQN, length, j));
                j += 181;
                block_SQN -= 1;
            }
            return ret;
        }

        public byte[] RequestStopTextureUpload(byte textureIndex, bool stopSession)
        {
            // stopSession sends 255 in place of the texture index.
            byte[] payload = new byte[] { stopSession ? (byte)255 : textureIndex };
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.TEXTURE_STOP, payload);
        }

        public byte[] RequestCalibrateIMU(byte samplePeriodMs)
        {
            byte[] payload = new byte[] { 0b111, samplePeriodMs };
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.IMU_CALIBRATE, payload);
        }

        public byte[] RequestConfigParams(ConfigParam param)
        {
            byte[] payload = new byte[] { (byte)param };
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.CONFIG_PARAM, payload);
        }

        public byte[] SerialNumberParam(string serial)
        {
            // Returns a value, not a framed packet: the ASCII bytes of serial followed by a zero
            // byte.
            byte[] tempName = Encoding.ASCII.GetBytes(serial);
            byte[] serialNumberBytes = new byte[tempName.Length + 1];
            tempName.CopyTo(serialNumberBytes, 0);
            serialNumberBytes[serialNumberBytes.Length - 1] = 0;
            return serialNumberBytes;
        }

        public byte[] CrosstalkCompensationsParam(int[] values)
        {
            // Each int contributes its two low-order bytes in machine order, so 300 (0x012C)
            // becomes 0x2C, 0x01 on little-endian hosts and anything beyond 16 bits is cut off.
            byte[] crosstalkCompensationsValuesBytes = new byte[values.Length * 2];
            int index = 0;
            foreach (int value in values)
            {
                byte[] intBytes = BitConverter.GetBytes(value);
                crosstalkCompensationsValuesBytes[index++] = intBytes[0];
                crosstalkCompensationsValuesBytes[index++] = intBytes[1];
            }
            return crosstalkCompensationsValuesBytes;
        }

        public byte[] RequestSetParam(ConfigParam param, byte[] value)
        {
            // Payload is the parameter byte followed by the value bytes unchanged.
            byte[] payload = new byte[value.Length + 1];
            payload[0] = (byte)param;
            value.CopyTo(payload, 1);
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.SET_PARAM_VALUE, payload);
        }

        public byte[] RequestEnableSlaveBle(bool slave1, bool slave2)
        {
            // slave1 sets bit 1 and slave2 bit 2 of the single payload byte, so both true gives
            // 0x06; bit 0 stays clear.
            var ba = new BitArray(8);
            ba[1] = slave1;
            ba[2] = slave2;
            var bytes = new byte[1];
            ba.CopyTo(bytes, 0);
            return Request((byte)PREAMBLE.DEVICE, (byte)RequestPackIdDevice.ENABLE_SLAVE_BLE, bytes);
        }

        public byte[] SetImuSampleRatePack(ImuSampleRate imuSampleRate)
        {
            // An unframed value of three identical rate bytes.
            return new byte[] { (byte)imuSampleRate, (byte)imuSampleRate, (byte)imuSampleRate };
        }

        #endregion

        #region RESPONSE

        public QuateLinSDKResponse ProcessResponseDataProtocol(byte[] packResponse, byte requestPackId)
        {
            return new QuateLinSDKResponse(packResponse, requestPackId);
        }

        public List<byte[]> SplitResponses(byte[] buffer)
        {
            var responses = new List<byte[]>();

            // The loop keys on this index, and each pack starts 3 bytes before it; buffers under 4
            // bytes yield no packs.
            int cursor = 3; // Index of the second payload size byte of the first pack.

            while (cursor < buffer.Length)
            {
                int start = cursor - 3;
                // Fetch payload length.
                byte expectedPayloadLengthSizeByte_0 = buffer[cursor - 1];
                byte expectedPayloadLengthSizeByte_1 = buffer[cursor];
                int expectedPayloadLength = GetSizeDataPack(expectedPayloadLengthSizeByte_0, expectedPayloadLengthSizeByte_1);

                // The entire pack contains:
                // - Header
                // - Payload of variable length
                // - Checksum
                int end = Math.Min(start + 5 + expectedPayloadLength, buffer.Length);

                // The next cursor points at the next pack's second size byte. Clamping ends the
                // loop, so one to three leftover bytes are dropped and a pack cut short at the end
                // is returned truncated, which QuateLinSDKResponse then marks as failed. E.g. 13
                // bytes holding packs with payloads 2 and 1: bytes 0–6, cursor 10, then 7–12,
                // cursor 13.
                cursor = Math.Min(start + 5 + expectedPayloadLength + 3, buffer.Length);

                var response = new byte[end - start];
                Array.Copy(buffer, start, response, 0, end - start);

                responses.Add(response);
            }

            return responses;
        }

        public bool ValidateChecksumPack(byte[] pack, byte checksumResponse)
        {
            // Covers every byte but the last, and returns true when the checksums differ.
            bool notValid = !ComputePackChecksum(pack, pack.Length - 2).Equals(checksumResponse);
            return notValid;
        }

        #endregion


        #region MIDDLEWARE API c#


        public static string ComposeCalibrationMessage(HAND_SIDE handSide, String packName, int value)
        {
            // Builds "packName:side:value~" with 1 for LEFT and 0 for any other side, e.g. "Cal",
            // LEFT, 5 gives "Cal:1:5~".
            string msg = packName + ":";
            msg += handSide == HAND_SIDE.LEFT ? "1" : "0";

            msg += ":";
            msg += value.ToString();

            msg += "~";

            return msg;
        }

        public static byte[] ComposeTrackingMessage(string trackingData, TRACKING_ALGO_MODE trackingAlgoMode, TRACKING_CLIENT_VERSION trackingClientVersion)
        {                                                
            string message = "";
            // Only remote mode with V0 or V1 inserts a TrackType tag; every other case uses the
            // bare "Tracking:" prefix, e.g. remote V1 with "1,2" gives "Tracking:TrackType1:1,2~".
            // ASCII encoding turns non-ASCII characters into '?'.
            if (trackingAlgoMode == TRACKING_ALGO_MODE.REMOTE)
            {
                switch (trackingClientVersion)
                {
                    case TRACKING_CLIENT_VERSION.V0:
                        message = "Tracking:";
                        message += "TrackType0:";
                        break;
                    case TRACKING_CLIENT_VERSION.V1:
                        message = "Tracking:";
                        message += "TrackType1:";
                        break;
                    case TRACKING_CLIENT_VERSION.V2:
                        message = "Tracking:";
                        break;
                    default:
                        message = "Tracking:";
                        break;
                }

                
            }
            else
            {
                message = "Tracking:";
            }
                
            message += trackingData;
            message += "~";

            byte[] asciiMessage = System.Text.Encoding.ASCII.GetBytes(message);

            return asciiMessage;
        }
        public static byte[] ComposeRawDataMessage(string rawData)
        {
            // The raw data gets only the ~ terminator, no prefix.
            string message = "";           
            message += rawData;
            message += "~";

            byte[] asciiMessage = System.Text.Encoding.ASCII.GetBytes(message);

            return asciiMessage;
        }

        public static byte[] ComposeTrackingMessage_Manual(string trackingData, TRACKING_ALGO_MODE trackingAlgoMode, TRACKING_CLIENT_VERSION trackingClientVersion, CLIENT_VERSION clientVersion)
        {
            string message = "";
            // Unlike ComposeTrackingMessage, remote V0 sends the data with no prefix at all and no
            // version adds a TrackType tag.
            if (trackingAlgoMode == TRACKING_ALGO_MODE.REMOTE)
            {
                
                switch (trackingClientVersion)
                {
                    case TRACKING_CLIENT_VERSION.V0:
                        break;
                    case TRACKING_CLIENT_VERSION.V1:
                        message = "Tracking:";
                        break;
                    case TRACKING_CLIENT_VERSION.V2:
                        message = "Tracking:";
                        break;
                    default:
                        message = "Tracking:";
                        break;
                }

            }
            else
            {
                message = "Tracking:";
            }

            message += trackingData;
            message += "~";

            byte[] asciiMessage = System.Text.Encoding.ASCII.GetBytes(message);

            return asciiMessage;
        }

        public static float Map2Interval(float input, float input_start, float input_end, float output_start, float output_end)
        {
            // Linear map: 5 from [0,10] to [0,100] gives 50. Inputs outside the input range
            // extrapolate rather than clamp, and equal input bounds divide by zero, giving
            // infinity or NaN.
            return (output_start + ((output_end - output_start) / (input_end - input_start)) * (input - input_start));
        }

        private static SensorsData GenerateSensorData(TrackingData tracking)
        {
            // Copies the accelerometer, gyroscope and time-of-flight fields of one tracking sample
            // into a new SensorsData.
            return new SensorsData()
            {
                Accelerometer = new Accelerometer()
                {
                    X = tracking.accelX,
                    Y = tracking.accelY,
                    Z = tracking.accelZ,
                },
                Gyroscope = new Gyroscope()
                {
                    X = tracking.gyroX,
                    Y = tracking.gyroY,
                    Z = tracking.gyroZ,
                },
                TimeOfFlight = new TimeOfFlight()
                {
                    Distance = tracking.TOF,
                }
            };
        }

        public static Messages.RawDataMessage GenerateRawSensorData(HAND_SIDE handSide, DateTime timestamp, TrackingData index_, TrackingData thumb_, TrackingData middle_, TrackingData palm_)
        {
            // Index is filled inline with the same field mapping GenerateSensorData uses; Thumb,
            // Middle and Palm go through the helper.
            Messages.RawDataMessage rawDataMessage = new Messages.RawDataMessage()
            {
                Timestamp = timestamp,
                HandSide = handSide,

                Index = new SensorsData()
                {
                    Accelerometer = new Accelerometer()
                    {
                        X = index_.accelX,
                        Y = index_.accelY,
                        Z = index_.accelZ,
                    },
                    Gyroscope = new Gyroscope()
                    {
                        X = index_.gyroX,
                        Y = index_.gyroY,
                        Z = index_.gyroZ,
                    },
                    TimeOfFlight = new TimeOfFlight()
                    {
                        Distance = index_.TOF,
                    }
                },

                Thumb = GenerateSensorData(thumb_),
                Middle = GenerateSensorData(middle_),
                Palm = GenerateSensorData(palm_),

            };

            return rawDataMessage;
        }

        #endregion
    }
}
