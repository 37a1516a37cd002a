/*
 * Collects a status snapshot of two devices plus application-level flags. UpdateStatusDevices
 * copies connection, battery, charger and per-sensor data from two TouchDIVER objects into two
 * nested Device records, the first for the right hand and the second for the left. Clone copies
 * both nested records, and Equals compares the snapshot field by field, so a clone taken earlier
 * can be compared with the live object to see whether anything changed. Reset clears the
 * connection-related fields and returns status to IDLE while keeping the application flags.
 */
using System;
using UnityEngine;

namespace QUATELIN
{
	/// <summary>
	/// Within this class, Device means the nested StatusDevices.Device record, not the actuation
	/// Device type in the same namespace.
	/// </summary>
	public class StatusDevices : ICloneable
    {
        public STATUS status { get; set; }
        public Device firstDevice { get; set; }
        public Device secondDevice { get; set; }
        public StatusCode StatusCode { get; set; } = StatusCode.OK;
        public string StatusDesc { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public bool ActuationsEnabled { get; set; } = true;
        public bool AutoconnectionEnabled { get; set; } = false;
        public bool DataLogEnabled { get; set; } = false;
        public TRACKING_ALGO_MODE TrackingMode { get; set; } = TRACKING_ALGO_MODE.REMOTE;
        /// <summary>
        /// ServerError is not part of Equals, so two snapshots that differ only here compare equal.
        /// </summary>
        public bool ServerError { get; set; } = false;

        /// <summary>
        /// status keeps its enum default until it is set; both records start disconnected with zero
        /// battery.
        /// </summary>
        public StatusDevices()
        {
            firstDevice = new Device();
            secondDevice = new Device();
        }

        /// <summary>
        /// A null TouchDIVER leaves its record as it was rather than clearing it.
        /// </summary>
        public void UpdateStatusDevices(TouchDIVER rightTouchDIVER, TouchDIVER leftTouchDIVER)
        {
            firstDevice.UpdateDeviceFromBracelet(rightTouchDIVER);
            secondDevice.UpdateDeviceFromBracelet(leftTouchDIVER);
        }

        public override string ToString()
        {
            // The first record is labelled Right and the second Left, matching the order in which
            // UpdateStatusDevices fills them.
            string str = "\nRight: \nBattery Level: " + firstDevice.batteryLevel + "\n ChargerComplete: " + firstDevice.isChargeComplete + "\nChargerDetected: " + firstDevice.isChargerDetected + "\n";
            str += "Master Connected: " + firstDevice.isMasterConnected + "\nSlave1Connected: " + firstDevice.isSlave1Connected + "\nSlave2Connected: " + firstDevice.isSlave2Connected + "\n";

            str += "Left: \nBattery Level: " + secondDevice.batteryLevel + "\n ChargerComplete: " + secondDevice.isChargeComplete + "\nChargerDetected: " + secondDevice.isChargerDetected + "\n";
            str += "Master Connected: " + secondDevice.isMasterConnected + "\nSlave1Connected: " + secondDevice.isSlave1Connected + "\nSlave2Connected: " + secondDevice.isSlave2Connected + "\n";

            return str;
        }

        /// <summary>
        /// The result is 0, 1 or 2. If either record is null the method returns 0, even when the
        /// other one is connected.
        /// </summary>
        public int GetNumberDeviceConnected()
        {
            int sum = 0;

            if (firstDevice == null || secondDevice == null) return sum;

            if (firstDevice.isConnected) sum ++;
            if (secondDevice.isConnected) sum ++;

            return sum;
        }

        /// <summary>
        /// True when at least one of the three sensors on the chosen side is present; battery and
        /// link state are not considered.
        /// </summary>
        public bool BraceletHasDevices(bool isRight)
        {
            var device = isRight ? firstDevice : secondDevice;
            int sum = 0;
            if (device.isMasterConnected) sum++;
            if (device.isSlave1Connected) sum++;
            if (device.isSlave2Connected) sum++;
            return sum > 0;
        }

        /// <summary>
        /// Clears the connection, charger, battery and firmware fields and the three sensor-present
        /// flags. The thimble, EEPROM, serial number, MAC address, hand side, calibration and
        /// current-status fields are left as they were, and so are the application flags.
        /// </summary>
        public void Reset()
        {
            if (firstDevice != null)
            {
                firstDevice.isChargeComplete = false;
                firstDevice.firmwareVersion = "";
                firstDevice.isConnected = false;
                firstDevice.isChargerDetected = false;
                firstDevice.isMasterConnected = false;
                firstDevice.isSlave1Connected = false;
                firstDevice.isSlave2Connected = false;
                firstDevice.batteryLevel = 0;
            }

            if(secondDevice != null)
            {
                secondDevice.isChargeComplete = false;
                secondDevice.firmwareVersion = "";
                secondDevice.isConnected = false;
                secondDevice.isChargerDetected = false;
                secondDevice.isMasterConnected = false;
                secondDevice.isSlave1Connected = false;
                secondDevice.isSlave2Connected = false;
                secondDevice.batteryLevel = 0;
            }

            status = STATUS.IDLE;
        }

        /// <summary>
        /// Returns a record only when exactly one side is connected; when both or neither are
        /// connected, the result is null.
        /// </summary>
        public Device GetConnectedDevice()
        {
            if ((firstDevice.isConnected && secondDevice.isConnected) || 
                (!firstDevice.isConnected && !secondDevice.isConnected))
                return null;

            return firstDevice.isConnected ? firstDevice : secondDevice;
        }

        /// <summary>
        /// The nested records are compared through their own Equals, so a difference in any sensor
        /// field makes the snapshots unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var e = obj as StatusDevices;

            return e != null
                && status == e.status
                && firstDevice.Equals(e.firstDevice)
                && secondDevice.Equals(e.secondDevice)
                && ActuationsEnabled == e.ActuationsEnabled
                && AppVersion == e.AppVersion
                && StatusCode == e.StatusCode
                && StatusDesc == e.StatusDesc
                && AutoconnectionEnabled == e.AutoconnectionEnabled
                && DataLogEnabled == e.DataLogEnabled
                && TrackingMode == e.TrackingMode;
        }

        /// <summary>
        /// MemberwiseClone copies the scalar and string properties. The two records are then cloned
        /// separately, so changing the clone's records does not alter this object's records.
        /// </summary>
        public object Clone()
        {
            StatusDevices clone = (StatusDevices)this.MemberwiseClone();
            clone.firstDevice = (Device)firstDevice.Clone();
            clone.secondDevice = (Device)secondDevice.Clone();
            return clone;
        }

        /// <summary>
        /// Per-side status record. Its values come only from a TouchDIVER through
        /// UpdateDeviceFromBracelet, or from the defaults and the owner's Reset.
        /// </summary>
        public class Device : ICloneable
        {
            public int batteryLevel { get; set; }
            public bool isConnected { get; set; }
            public bool isChargeComplete { get; set; }
            public bool isChargerDetected { get; set; }
            public bool isMasterConnected { get; set; }
            public bool isSlave1Connected { get; set; }
            public bool isSlave2Connected { get; set; }
            public bool isMasterThimbleWrong { get; set; }
            public bool isSlave1ThimbleWrong { get; set; }
            public bool isSlave2ThimbleWrong { get; set; }
            public bool isMasterEepromPresent { get; set; }
            public bool isSlave1EepromPresent { get; set; }
            public bool isSlave2EepromPresent { get; set; }
            public string firmwareVersion { get; set; }
            public string serialNumber { get; set; }
            public string macAddress { get; set; }
            public HAND_SIDE handSide { get; set; }
            public bool isCalibrated { get; set; }
            public CURRENT_STATUS currentStatus { get; set; }

            /// <summary>
            /// macAddress is not set here, so it stays null until UpdateDeviceFromBracelet copies
            /// one in; the owner's Reset does not touch it either.
            /// </summary>
            public Device()
            {
                this.batteryLevel = 0;
                this.isConnected = false;
                this.isChargeComplete = false;
                this.isChargerDetected = false;
                this.isMasterConnected = false;
                this.isSlave1Connected = false;
                this.isSlave2Connected = false;
                this.isMasterThimbleWrong = false;
                this.isSlave1ThimbleWrong = false;
                this.isSlave2ThimbleWrong = false;
                this.isMasterEepromPresent = false;
                this.isSlave1EepromPresent = false;
                this.isSlave2EepromPresent = false;
                this.firmwareVersion = "";
                this.serialNumber = "";
                this.handSide = HAND_SIDE.RIGHT;
                this.isCalibrated = false;
                this.currentStatus = CURRENT_STATUS.DISCONNECTED;
            }

            /// <summary>
            /// A sensor counts as present when its SensorIDNotFound flag is false, and its
            /// thimble-wrong flag is set when its SensorID equals 3. Battery, charge and
            /// calibration are the aggregates that TouchDIVER.UpdateStatusController already
            /// computed.
            /// </summary>
            public void UpdateDeviceFromBracelet(TouchDIVER touchDiver)
            {
                if(touchDiver != null)
                {
                    this.batteryLevel = touchDiver.BatteryLevel;
                    this.isConnected = touchDiver.isConnected;
                    this.isChargeComplete = touchDiver.ChargeComplete;
                    this.isChargerDetected = touchDiver.ChargeDetected;
                    this.isMasterConnected = !touchDiver.sensorMaster.SensorIDNotFound;
                    this.isSlave1Connected = !touchDiver.sensorSlave1.SensorIDNotFound;
                    this.isSlave2Connected = !touchDiver.sensorSlave2.SensorIDNotFound;
                    this.isMasterThimbleWrong = touchDiver.sensorMaster.SensorID == 3;
                    this.isSlave1ThimbleWrong = touchDiver.sensorSlave1.SensorID == 3;
                    this.isSlave2ThimbleWrong = touchDiver.sensorSlave2.SensorID == 3;
                    this.isMasterEepromPresent = touchDiver.sensorMaster.EepromFound;
                    this.isSlave1EepromPresent = touchDiver.sensorSlave1.EepromFound;
                    this.isSlave2EepromPresent = touchDiver.sensorSlave2.EepromFound;
                    this.firmwareVersion = touchDiver.FirmwareVersion;
                    this.serialNumber = touchDiver.SerialNumber;
                    this.macAddress = touchDiver.MacAddressString;
                    this.handSide = touchDiver.handSide;
                    this.isCalibrated = touchDiver.IsCalibrated;
                    this.currentStatus = touchDiver.CurrentStatus;
                }
            }

            /// <summary>
            /// Compares all nineteen properties, with strings compared by value.
            /// </summary>
            public override bool Equals(object obj)
            {
                var e = obj as Device;

                return e != null
                    && batteryLevel == e.batteryLevel
                    && isConnected == e.isConnected
                    && isChargeComplete == e.isChargeComplete
                    && isChargerDetected == e.isChargerDetected
                    && isMasterConnected == e.isMasterConnected
                    && isSlave1Connected == e.isSlave1Connected
                    && isSlave2Connected == e.isSlave2Connected
                    && isMasterThimbleWrong == e.isMasterThimbleWrong
                    && isSlave1ThimbleWrong == e.isSlave1ThimbleWrong
                    && isSlave2ThimbleWrong == e.isSlave2ThimbleWrong
                    && isMasterEepromPresent == e.isMasterEepromPresent
                    && isSlave1EepromPresent == e.isSlave1EepromPresent
                    && isSlave2EepromPresent == e.isSlave2EepromPresent
                    && firmwareVersion == e.firmwareVersion
                    && serialNumber == e.serialNumber
                    && macAddress == e.macAddress
                    && handSide == e.handSide
                    && isCalibrated == e.isCalibrated
                    && currentStatus == e.currentStatus;
            }

            /// <summary>
            /// A shallow copy is enough here: strings are shared but cannot be changed in place,
            /// and assigning a property on the copy never affects the source.
            /// </summary>
            public object Clone()
            {
                return this.MemberwiseClone();
            }
        }
    }
}
