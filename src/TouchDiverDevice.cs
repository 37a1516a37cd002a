/*
 * Models one device with three sensor status records (a master and two slaves), connection
 * metadata, and four actuation Device objects for index, thumb, middle and palm, created in that
 * order. UpdateStatusController folds the three sensor records into the battery, charge and
 * calibration values that StatusDevices later copies. getBytes joins the four 8-byte device frames
 * into a 32-byte buffer and patches the force slots for TOUCH_KEY devices. dataToBin/updateFromBin
 * and dataToString/updateFromString move the stored values in the same device order. Release
 * clears link metadata but leaves the sensors and actuation devices alone.
 */
namespace QUATELIN
{
    using System;
    using System.Linq;

    public class TouchDIVER 
    {
        public ThimbleStatusResponse sensorMaster;
        public ThimbleStatusResponse sensorSlave1;
        public ThimbleStatusResponse sensorSlave2;
        public Device[] devices;
        public CURRENT_STATUS CurrentStatus { get; set; }
        public DeviceID DeviceID { get; set; }
        public DeviceType DeviceType { get; set; }
        public byte[] MacAddressByte { get; set; }
        public MacAddress MacAddress { get; set; }
        public string MacAddressString { get; set; }
        public bool isConnected { get; set; }
        public int BatteryLevel { get; set; }
        public bool ChargeComplete { get; set; }
        public bool ChargeDetected { get; set; }
        public bool firmwareIntegrity { get; set; }
        public HAND_SIDE handSide { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public bool IsCalibrated { get; set; }

        public TouchDIVER(HAND_SIDE handSide, DeviceID deviceID)
        {
            this.handSide = handSide;
            DeviceID = deviceID;
            BatteryLevel = 0;
            MacAddress = null;
            MacAddressByte = null;
            MacAddressString = "";
            isConnected = false;
            FirmwareVersion = "";
            SerialNumber = "";

            // The serialization methods depend on this array order: indices 0 to 3 map to frame
            // offsets 0, 8, 16 and 24.
            devices = new Device[4];
            devices[0] = new Device(ACTUATION_POINT.INDEX);
            devices[1] = new Device(ACTUATION_POINT.THUMB);
            devices[2] = new Device(ACTUATION_POINT.MIDDLE);
            devices[3] = new Device(ACTUATION_POINT.PALM);

            sensorMaster = new ThimbleStatusResponse();
            sensorSlave1 = new ThimbleStatusResponse();
            sensorSlave2 = new ThimbleStatusResponse();

            firmwareIntegrity = false;
            CurrentStatus = CURRENT_STATUS.DISCONNECTED;
        }

        /// <summary>
        /// Only the first three devices (index, thumb, middle) get the new range; the palm device
        /// keeps its own.
        /// </summary>
        public void UpdateForceModelLoop(MODE_LOOP modeLoop)
        {
            devices[0].UpdateForceModeLoop(modeLoop);
            devices[1].UpdateForceModeLoop(modeLoop);
            devices[2].UpdateForceModeLoop(modeLoop);
        }

        /// <summary>
        /// Applies to the same three devices as UpdateForceModelLoop; palm is left unchanged.
        /// </summary>
        public void UpdateTemperatureLoop(MODE_LOOP modeLoop)
        {
            devices[0].UpdateTemperatureModeLoop(modeLoop);
            devices[1].UpdateTemperatureModeLoop(modeLoop);
            devices[2].UpdateTemperatureModeLoop(modeLoop);
        }

        /// <summary>
        /// Keeps the response's sensor objects themselves. Battery is the lowest of the three
        /// levels, so 80, 65 and 90 give 65. The charge and calibration flags are true only when
        /// all three sensors report them. With updateBattery set to false, the previous battery
        /// level is kept.
        /// </summary>
        public void UpdateStatusController(DeviceStatusResponse deviceStatus, bool updateBattery = true)
        {
            sensorMaster = deviceStatus.Master;
            sensorSlave1 = deviceStatus.Slave1;
            sensorSlave2 = deviceStatus.Slave2;
            
            if(updateBattery)
                BatteryLevel = (new[] { sensorMaster.BatteryLevel, sensorSlave1.BatteryLevel, sensorSlave2.BatteryLevel }).Min();

            ChargeComplete = sensorMaster.ChargeComplete & sensorSlave1.ChargeComplete & sensorSlave2.ChargeComplete;
            ChargeDetected = sensorMaster.ChargeDetected & sensorSlave1.ChargeDetected & sensorSlave2.ChargeDetected;
            IsCalibrated = sensorMaster.Calibrated && sensorSlave1.Calibrated && sensorSlave2.Calibrated;
        }

        /// <summary>
        /// DeviceID goes back to First. handSide, DeviceType, the sensors and the actuation devices
        /// are not touched.
        /// </summary>
        public void Release()
        {
            isConnected = false;
            DeviceID = DeviceID.First;
            MacAddress = null;
            MacAddressByte = null;
            MacAddressString = "";
            BatteryLevel = 0;
            ChargeComplete = false;
            ChargeDetected = false;
            FirmwareVersion = "";
            SerialNumber = "";
            firmwareIntegrity = false;
            IsCalibrated = false;
            CurrentStatus = CURRENT_STATUS.DISCONNECTED;
        }

        /// <summary>
        /// Replaces each device's frame with its defaults; the stored force, velocity and other
        /// values remain.
        /// </summary>
        public void ResetActuation()
        {
            for(int i = 0; i < 4; i++)
                devices[i].Reset();
        }

        public override string ToString()
        {
            string str = "Master: \nBattery Level: " + sensorMaster.BatteryLevel + "\nSensor Id: " + sensorMaster.SensorID + "\n";
            str += "BLE Enable: " + sensorMaster.BleEnabled + "\nrunEnabled: " + sensorMaster.RunEnabled + "\nsensorIDNotFound: " + sensorMaster.SensorIDNotFound + "\n";
            str += "configIntegrityFault: " + sensorMaster.ConfigIntegrityFault + "\nchargeComplete: " + sensorMaster.ChargeComplete + "\nchargeDetected: " + sensorMaster.ChargeDetected + "\n";
            str += "bleConnected: " + sensorMaster.BleConnected + "\nerror: " + sensorMaster.Error;

            str += "\nSlave 1: \nBattery Level: " + sensorSlave1.BatteryLevel + "\nSensor Id: " + sensorSlave1.SensorID + "\n";
            str += "BLE Enable: " + sensorSlave1.BleEnabled + "\nrunEnabled: " + sensorSlave1.RunEnabled + "\nsensorIDNotFound: " + sensorSlave1.SensorIDNotFound + "\n";
            str += "configIntegrityFault: " + sensorSlave1.ConfigIntegrityFault + "\nchargeComplete: " + sensorSlave1.ChargeComplete + "\nchargeDetected: " + sensorSlave1.ChargeDetected + "\n";
            str += "bleConnected: " + sensorSlave1.BleConnected + "\nerror: " + sensorSlave1.Error;

            str += "\nSlave 2: \nBattery Level: " + sensorSlave2.BatteryLevel + "\nSensor Id: " + sensorSlave2.SensorID + "\n";
            str += "BLE Enable: " + sensorSlave2.BleEnabled + "\nrunEnabled: " + sensorSlave2.RunEnabled + "\nsensorIDNotFound: " + sensorSlave2.SensorIDNotFound + "\n";
            str += "configIntegrityFault: " + sensorSlave2.ConfigIntegrityFault + "\nchargeComplete: " + sensorSlave2.ChargeComplete + "\nchargeDetected: " + sensorSlave2.ChargeDetected + "\n";
            str += "bleConnected: " + sensorSlave2.BleConnected + "\nerror: " + sensorSlave2.Error;

            return str;
        }

        /// <summary>
        /// Eight frame bytes per device, which is 32 for the four devices created in the
        /// constructor.
        /// </summary>
        public int getNB()
        {
            return 8 * devices.Length;
        }

        /// <summary>
        /// Returns the first device with the given point, or null when none matches.
        /// </summary>
        public Device getDevice(ACTUATION_POINT actuationPoint)
        {
            foreach (Device device in devices)
                if (device.actuationPoint == actuationPoint)
                    return device;
            return null;
        }

        /// <summary>
        /// The result is a new array, so editing it does not change the device frames.
        /// </summary>
        public byte[] getBytes()
        {
            byte[] bytes = getBytesTouchDiver();
            if(DeviceType == DeviceType.TOUCH_KEY)
                setBytesTouchKey(ref bytes);
            return bytes;
        }

        private byte[] getBytesTouchDiver()
        {
            // Frames are copied in array order: index at 0-7, thumb at 8-15, middle at 16-23 and
            // palm at 24-31.
            byte[] bytes = new byte[getNB()];
            int k = 0;

            foreach(Device obj in devices)
            {
                byte[] bytesDevice = obj.getBytes();
                for (int i = 0; i < 8; i++)
                    bytes[k++] = bytesDevice[i];
            }
            return bytes;
        }

        /// <summary>
        /// Overwrites the two force bytes of the index, thumb and middle frames with 16-bit values
        /// in machine byte order. Index and middle use force[0] × 100 as a signed short, so 0.5
        /// gives 50, stored as bytes 50 and 0 on a little-endian machine. Thumb uses force[0] ×
        /// 65535 truncated to an unsigned short, so 0.5 gives 32767, stored as bytes 0xFF and 0x7F.
        /// </summary>
        private void setBytesTouchKey(ref byte[] bytes)
        {
            float forceIndex = getDevice(ACTUATION_POINT.INDEX).force[0];
            byte[] bytesIndex = BitConverter.GetBytes((short)(forceIndex * 100));
            bytes[0] = bytesIndex[0];
            bytes[1] = bytesIndex[1];

            float forceThumb = getDevice(ACTUATION_POINT.THUMB).force[0];
            byte[] bytesThumb = BitConverter.GetBytes((UInt16)(forceThumb * UInt16.MaxValue));
            bytes[8] = bytesThumb[0];
            bytes[9] = bytesThumb[1];

            float forceMiddle = getDevice(ACTUATION_POINT.MIDDLE).force[0];
            byte[] bytesMiddle = BitConverter.GetBytes((short)(forceMiddle * 100));
            bytes[16] = bytesMiddle[0];
            bytes[17] = bytesMiddle[1];
        }

        /// <summary>
        /// Segments are handed to the devices in order; with fewer than four segments, the
        /// remaining devices are left unchanged.
        /// </summary>
        public void updateFromString(string str)
        {
            string[] strTab = str.Split(new char[] { '|' });
            for (uint i = 0; i < strTab.Length; i++)
                devices[i].updateFromString(strTab[i]);
        }

        /// <summary>
        /// Needs at least 32 bytes. Each 8-byte slice is copied into its own array before it goes
        /// to the matching device.
        /// </summary>
        public void updateFromBin(byte[] bytes)
        {
            if (bytes == null)
                return;

            int k = 0;
            for (uint i = 0; i < 4; i++)
            {
                byte[] bytesSub = new byte[8];
                Buffer.BlockCopy(bytes, k, bytesSub, 0, 8);
                devices[i].updateFromBin(bytesSub);
                k += 8;
            }
        }

        /// <summary>
        /// Drops the trailing '|' so the result splits back into exactly four segments in
        /// updateFromString.
        /// </summary>
        public string dataToString()
        {
            string str = "";
            for(uint i = 0; i < 4; i++)
                str += this.devices[i].dataToString() + "|";
            return str.Substring(0, str.Length-1);
        }

        /// <summary>
        /// Unlike getBytes, this uses each device's unscaled dataToBin output and never applies the
        /// TOUCH_KEY patch.
        /// </summary>
        public byte[] dataToBin()
        {
            byte[] bytes = new byte[32];

            int k = 0;
            for (uint i = 0; i < 4; i++)
            {
                byte[] obj = devices[i].dataToBin();
                Buffer.BlockCopy(obj, 0, bytes, k, 8);
                k += 8;
            }
            return bytes;
        }
    }
}
