/*
 * Plain data holders for device configuration and sensor readings, plus the parser for raw device
 * status packets. DeviceStatusResponse splits a packet into one device ID byte and three 3-byte
 * thimble groups, for master, slave 1 and slave 2. Each group goes to ThimbleStatusResponse, which
 * takes the battery level from the group's first byte and reads bit flags from the next two bytes
 * through Utils.GetBitArray. The tracking classes format their readings as a readable log line or
 * a colon-joined line. SensorsData and its parts form the nested JSON payload of RawDataMessage.
 */
using System.Linq;

namespace QUATELIN
{
    public struct TDFwVersion 
    {
        public string Master { get; set; }
        public string Slave1 { get; set; }
        public string Slave2 { get; set; }
    }

    public struct TDImuSampleRate
    {
        public int Master {get;set;}
        public int Slave1 {get;set;}
        public int Slave2 {get;set;}
    }

    /// <summary>
    /// Four independent readings, one per named thimble slot; each starts with all values at zero.
    /// </summary>
    public class ThimblesTrackingData {
        public TrackingData master = new TrackingData();
        public TrackingData slave1 = new TrackingData();
        public TrackingData slave2 = new TrackingData();
        public TrackingData slave3 = new TrackingData();
    }

    public class TrackingData {

        public float accelX = 0f;
        public float accelY = 0f;
        public float accelZ = 0f;

        public float gyroX = 0f;
        public float gyroY = 0f;
        public float gyroZ = 0f;

        public int TOF = 0;

        public static string SEPARATOR = ":";

        /// <summary>
        /// Uses exact float comparison, so it is true only when all three gyro values are exactly
        /// zero.
        /// </summary>
        public bool AreGyrosZero { get { return (gyroX == 0f && gyroY == 0f && gyroZ == 0f);}}
        public string getLogString() {
            return "accX: " + accelX.ToString() + " - accY: " + accelY.ToString() + " - accZ: " + accelZ.ToString() + 
            " - gryoX: " + gyroX.ToString() + " - gyroY: " + gyroY.ToString() + " - gyroZ: " + gyroZ.ToString() + 
            " - TOF: " + TOF.ToString();
        }

        public string getPackLog() {
            // Writes seven values in a fixed order (accel X, Y, Z, gyro X, Y, Z, TOF) joined by
            // SEPARATOR, formatted with the current culture.
            return accelX.ToString()+SEPARATOR+ accelY.ToString()+SEPARATOR+ accelZ.ToString() +SEPARATOR+ 
                gyroX.ToString()+SEPARATOR+ gyroY.ToString()+SEPARATOR+ gyroZ.ToString() +SEPARATOR+ 
                TOF.ToString();
        }
    }


    public class TrackingDataLocal{

        public float closure = 0f;
        public float trackDataSelection = 0f;

        public static string SEPARATOR = ":";

        public string getLogString() {
            // The trackDataSelection value appears under the label tofDistance in this line.
            return 
                "closure: " + closure.ToString() + 
                " - tofDistance: " + trackDataSelection.ToString();
        }

        public string getPackLog() {
            // Two values in the order closure, trackDataSelection, joined by SEPARATOR.
            return closure.ToString()+SEPARATOR+ trackDataSelection.ToString();
        }
    }

    public class Accelerometer {
        public float X {
            get;
            set;
        }
        public float Y {
            get;
            set;
        }
        public float Z {
            get;
            set;
        }
    }

    public class Gyroscope {
        public float X {
            get;
            set;
        }

        public float Y {
            get;
            set;
        }
        public float Z {
            get;
            set;
        }
    }

    public class TimeOfFlight {
        public int Distance {
            get;
            set;
        }
    }

    public class SensorsData {

        public Accelerometer Accelerometer {
            get;
            set;
        }
        public Gyroscope Gyroscope {
            get;
            set;
        }
       public TimeOfFlight TimeOfFlight {
            get;
            set;
        }
    }

    public class DeviceData
    {
        public string Tag { get; set; }
        public string MacAddress { get; set; }
        public bool Autoconnect { get; set; }

        /// <summary>
        /// HandSide is written as its enum name rather than its number.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public HAND_SIDE HandSide { get; set; }
    }

    public class RotationAngles{
        // right side
        public float _rightAngleX = 0f;
        public float _rightAngleY = 0f;
        public float _rightAngleZ = 0f;
        public float _rightIndexAbductionAngle = 0f;
        public float _rightMiddleAbductionAngle = 0f;
        // left side
        public float _leftAngleX = 0f;
        public float _leftAngleY = 0f;
        public float _leftAngleZ = 0f;
        public float _leftIndexAbductionAngle = 0f;
        public float _leftMiddleAbductionAngle = 0f;
    }

    public class RotationValues{
        // right side
        public float _rightValueX = 0f;
        public float _rightValueY = 0f;
        public float _rightValueZ = 0f;
        public float _rightIndexAbductionValue = 0f;
        public float _rightMiddleAbductionValue = 0f;
        // left side
        public float _leftValueX = 0f;
        public float _leftValueY = 0f;
        public float _leftValueZ = 0f;
        public float _leftIndexAbductionValue = 0f;
        public float _leftMiddleAbductionValue = 0f;
    }

    public class DeviceStatusResponse
    {
        public int DeviceID;

        /// <summary>
        /// Builds a new array on each access, but it holds the same three thimble objects, so
        /// changes through it reach the fields.
        /// </summary>
        public ThimbleStatusResponse[] Thimbles => new ThimbleStatusResponse[] {Master,Slave1,Slave2};
        /// <summary>
        /// True when any one thimble reports an active texture upload session; ChargeDetected below
        /// follows the same any-thimble rule.
        /// </summary>
        public bool IsTextureSessionOn => Master.TextureUploadSessionOn || Slave1.TextureUploadSessionOn || Slave2.TextureUploadSessionOn;
        public bool ChargeDetected => Master.ChargeDetected || Slave1.ChargeDetected || Slave2.ChargeDetected;

        public ThimbleStatusResponse Master = new ThimbleStatusResponse();
        public ThimbleStatusResponse Slave1 = new ThimbleStatusResponse();
        public ThimbleStatusResponse Slave2 = new ThimbleStatusResponse();

        public DeviceStatusResponse(byte[] statusPacket) {
            // Packets shorter than 10 bytes leave DeviceID at 0 and all three thimbles as default
            // objects with every flag false, and no error is raised.
            if (statusPacket.Length < 10)
                return;

            this.DeviceID = statusPacket[0];
            // Bytes after the ID are indexed from zero, so master uses packet bytes 1 to 3, slave
            // 1 bytes 4 to 6 and slave 2 bytes 7 to 9; bytes past index 9 are ignored.
            byte[] data = statusPacket.Skip(1).ToArray();

            byte[] masterBytes = new System.ArraySegment<byte>(data, 0, 3).ToArray();
            Master = new ThimbleStatusResponse(masterBytes);

            byte[] slave1Bytes = new System.ArraySegment<byte>(data, 3, 3).ToArray();
            Slave1 = new ThimbleStatusResponse(slave1Bytes);

            byte[] slave2Bytes = new System.ArraySegment<byte>(data, 6, 3).ToArray();
            Slave2 = new ThimbleStatusResponse(slave2Bytes);
        }

    }

    public class ThimbleStatusResponse
    {

        public int BatteryLevel = 0;
        public int SensorID = 0;

        public bool SensorIDNotFound = false;
        
        public bool BleEnabled = false;
        public bool BleConnected = false;
        
        public bool RunEnabled = false;
        public bool TextureUploadSessionOn = false;
        public bool EolSessionOn = false;

        public bool ChargeComplete = false;
        public bool ChargeDetected = false;

        public bool TofCalibrationEnabled = false;
        public bool Calibrated = false;
        public bool EepromFound = false;

        public bool ConfigIntegrityFault = false;

        public bool ButtonPushed = false;
        public bool Error = false;



        public ThimbleStatusResponse() { }

        public ThimbleStatusResponse(byte[] statusBytes)
        {
            // Expects at least three bytes: battery level, then two status bytes; the flag
            // positions below are indexes into the arrays from Utils.GetBitArray.
            bool[] firstStatusByte = Utils.GetBitArray(statusBytes[1]);
            bool[] secondStatusByte = Utils.GetBitArray(statusBytes[2]);

            // Raw byte value, so the level ranges from 0 to 255 as sent.
            BatteryLevel = statusBytes[0];
            ChargeDetected = firstStatusByte[0];
            ChargeComplete = firstStatusByte[1];
            ConfigIntegrityFault = firstStatusByte[2];
            SensorIDNotFound = firstStatusByte[3];
            RunEnabled = firstStatusByte[4];
            BleEnabled = firstStatusByte[5];
            // Combines the flags at indexes 7 and 6 of the first status byte, converted to 0 or 1,
            // through Utils.GetDecimalFromBit.
            SensorID = Utils.GetDecimalFromBit(System.Convert.ToInt32(firstStatusByte[7]), System.Convert.ToInt32(firstStatusByte[6]));
            
            // The second status byte fills its flags from indexes 0 to 6.
            BleConnected = secondStatusByte[0];
            TextureUploadSessionOn = secondStatusByte[1];
            ButtonPushed = secondStatusByte[2];
            EolSessionOn = secondStatusByte[3];
            EepromFound = secondStatusByte[4];
            TofCalibrationEnabled = secondStatusByte[5];
            Calibrated = secondStatusByte[6];

        }

    }
}
