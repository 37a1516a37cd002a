/*
 * Defines the message contracts: JSON messages keyed by QuateLinMessageID attributes, the payload
 * structs they carry, the JSON envelope and its millisecond timestamp converter, and the marker
 * interfaces MessageSerializer checks. The status messages are built from a StatusDevices snapshot
 * by static factory methods. These factories add only connected devices, first device before
 * second, and uppercase each MAC string. Public properties are written to JSON by
 * MessageSerializer with camel-case names, enum properties marked with StringEnumConverter are
 * written as their names, and null properties are omitted. Equals overrides compare each field and
 * compare lists element by element in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace QUATELIN
{
    public partial class Messages
    {
        public class QuateLinJsonMessage : IQuateLinMessage
        {
            /// <summary>
            /// Set when the object is constructed, in local time; excluded from the payload and
            /// written as the envelope's ts by MillisecondsEpochConverter.
            /// </summary>
            [JsonIgnore]
            public DateTime Timestamp { get; set; } = DateTime.Now;
        }

        [QuateLinMessageID("RAW_DATA_ON")]
        public class RawDataOnMessage : QuateLinJsonMessage
        { }

        [QuateLinMessageID("RAW_DATA_OFF")]
        public class RawDataOffMessage : QuateLinJsonMessage
        { }

        [QuateLinMessageID("RAW_DATA")]
        public class RawDataMessage : QuateLinJsonMessage
        {
            [JsonConverter(typeof(StringEnumConverter))]
            public HAND_SIDE HandSide { get; set; }

            /// <summary>
            /// Nested SensorsData is serialized with the same camel-case resolver, so this appears
            /// as index with accelerometer, gyroscope and timeOfFlight inside.
            /// </summary>
            public SensorsData Index { get; set; }
            public SensorsData Thumb { get; set; }
            public SensorsData Middle { get; set; }
            public SensorsData Palm { get; set; }
        }

        [QuateLinMessageID("MW_GET_STATUS")]
        public class GetMiddlewareStatusMessage : QuateLinJsonMessage
        { }

        [QuateLinMessageID("MW_STATUS")]
        public class MiddlewareStatusMessage : QuateLinJsonMessage
        {
            [JsonConverter(typeof(StringEnumConverter))]
            public STATUS Status { get; set; } = STATUS.DISCONNECTED;
            public string Version { get; set; } = "";
            public int StatusCode {get; set;} = 0;
            public string ErrorDesc { get; set; } = "";
            public bool ActuationsEnabled { get; set; } = false;
            public List<MiddlewareConnectedDevice> ConnectedDevices { get; set; } = new List<MiddlewareConnectedDevice>();

            public static MiddlewareStatusMessage FromStatusDevices(StatusDevices status)
            {
                MiddlewareStatusMessage message = new MiddlewareStatusMessage();
                // Copies the overall status whether or not any device is connected; with no
                // connected device ConnectedDevices stays empty.
                message.Status = status.status;

                if (status.firstDevice.isConnected)
                {
                    message.ConnectedDevices.Add(MiddlewareConnectedDevice.FromStatusDevice(status.firstDevice));
                }

                if (status.secondDevice.isConnected)
                {
                    message.ConnectedDevices.Add(MiddlewareConnectedDevice.FromStatusDevice(status.secondDevice));
                }

                message.ActuationsEnabled = status.ActuationsEnabled;
                message.Version = status.AppVersion;
                // The status code is stored as its integer value in JSON, while
                // StatusCodeExtension can read its attribute data from the enum.
                message.StatusCode = (int) status.StatusCode;
                message.ErrorDesc = status.StatusDesc;

                return message;
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                if (obj is MiddlewareStatusMessage message)
                {
                    // Every scalar field must match and ConnectedDevices must hold equal devices
                    // in the same order, so the same two devices listed in swapped order compare
                    // unequal.
                    return
                        Status == message.Status &&
                        Version.Equals(message.Version) &&
                        StatusCode == message.StatusCode &&
                        ErrorDesc.Equals(message.ErrorDesc) &&
                        ActuationsEnabled == message.ActuationsEnabled &&
                        StatusCode == message.StatusCode &&
                        ErrorDesc == message.ErrorDesc &&
                        ConnectedDevices.SequenceEqual(message.ConnectedDevices);
                }

                return false;
            }
        }
    

        public struct MiddlewareConnectedDevice
        {
            public string MacAddress { get; set; }

            [JsonConverter(typeof(StringEnumConverter))]
            public HAND_SIDE HandSide { get; set; }

            public static MiddlewareConnectedDevice FromStatusDevice(StatusDevices.Device device)
            {
                // The MAC string is uppercased, so devices reported in different letter cases
                // compare equal in Equals.
                return new MiddlewareConnectedDevice {
                    MacAddress = device.macAddress.ToUpper(),
                    HandSide = device.handSide
                };
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                if (obj is MiddlewareConnectedDevice device)
                {
                    return
                        MacAddress.Equals(device.MacAddress) &&
                        HandSide == device.HandSide;
                }

                return false;
            }
        }

        [QuateLinMessageID("DEVICES_GET_STATUS")]
        public class GetDevicesStatusMessage : QuateLinJsonMessage
        { }

        [QuateLinMessageID("DEVICES_STATUS")]
        public class DevicesStatusMessage : QuateLinJsonMessage
        {
            public List<DeviceStatus> Devices { get; set; } = new List<DeviceStatus>();

            public static DevicesStatusMessage FromStatus(StatusDevices status)
            {
                // Only connected devices are listed; if both are disconnected Devices is an empty
                // list and serializes as [].
                DevicesStatusMessage message = new DevicesStatusMessage();

                if (status.firstDevice.isConnected)
                {
                    message.Devices.Add(DeviceStatus.FromStatus(status.firstDevice));
                }

                if (status.secondDevice.isConnected)
                {
                    message.Devices.Add(DeviceStatus.FromStatus(status.secondDevice));
                }

                return message;
            }
            public override bool Equals(object obj)
            {
                return obj is DevicesStatusMessage message
                    && Devices.SequenceEqual(message.Devices);
            }
        }

        public struct DeviceStatus
        {
            public string MacAddress { get; set; }
            public string FirmwareVersion { get; set; }

            [JsonConverter(typeof(StringEnumConverter))]
            public HAND_SIDE HandSide { get; set; }
            public int BatteryLevel { get; set; }
            public bool Charging { get; set; }
            public List<ThimbleStatus> Thimbles { get; set; } 

            /// <summary>
            /// Always produces exactly three thimble entries in the order INDEX, THUMB, MIDDLE,
            /// taken from the master, slave 1 and slave 2 fields of the device.
            /// </summary>
            public static DeviceStatus FromStatus(StatusDevices.Device device)
            {
                var devStat = new DeviceStatus
                {
                    BatteryLevel = device.batteryLevel,
                    HandSide = device.handSide,
                    MacAddress = device.macAddress.ToUpper(),
                    FirmwareVersion = device.firmwareVersion,
                    Thimbles = new List<ThimbleStatus>(),
                    Charging = device.isChargerDetected
                };

                devStat.Thimbles.Add(new ThimbleStatus
                {
                    Id = ACTUATION_POINT.INDEX,
                    Connected = device.isMasterConnected,
                    StatusCode = device.isMasterThimbleWrong ? 1 : 0,
                    ErrorDesc = ""
                });

                devStat.Thimbles.Add(new ThimbleStatus
                {
                    Id = ACTUATION_POINT.THUMB,
                    Connected = device.isSlave1Connected,
                    StatusCode = device.isSlave1ThimbleWrong ? 1 : 0,
                    ErrorDesc = ""
                });

                devStat.Thimbles.Add(new ThimbleStatus
                {
                    Id = ACTUATION_POINT.MIDDLE,
                    Connected = device.isSlave2Connected,
                    StatusCode = device.isSlave2ThimbleWrong ? 1 : 0,
                    ErrorDesc = ""
                });

                return devStat;
            }

            public override bool Equals(object obj)
            {
                // A match requires every field to be equal and the thimble lists to be equal
                // element by element in order.
                return obj is DeviceStatus status
                    && MacAddress.Equals(status.MacAddress)
                    && FirmwareVersion.Equals(status.FirmwareVersion)
                    && HandSide == status.HandSide
                    && BatteryLevel == status.BatteryLevel
                    && Charging == status.Charging
                    && Thimbles.SequenceEqual(status.Thimbles);
            }
        }

        public struct ThimbleStatus
        {
            [JsonConverter(typeof(StringEnumConverter))]
            public ACTUATION_POINT Id { get; set; }
            public bool Connected { get; set; }

            public int StatusCode { get; set; }
            public string ErrorDesc { get; set; }

            public override bool Equals(object obj)
            {
                // The string == operator compares ErrorDesc by value, and two null strings are
                // equal.
                return obj is ThimbleStatus status
                    && Id == status.Id
                    && Connected == status.Connected
                    && StatusCode == status.StatusCode
                    && ErrorDesc == status.ErrorDesc;
            }
        }

        /// <summary>
        /// Envelope written around every JSON message; explicit property names keep ts, type and
        /// data fixed regardless of the camel-case resolver.
        /// </summary>
        internal class JsonMessageTemplate
        {
            [JsonProperty(PropertyName = "ts"), JsonConverter(typeof(MillisecondsEpochConverter))]
            public DateTime Timestamp { get; set; }

            [JsonProperty(PropertyName = "type")]
            public string Type { get; set; }

            [JsonProperty(PropertyName = "data")]
            public JToken Data { get; set; }
        }

        public class MillisecondsEpochConverter : DateTimeConverterBase
        {
            static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Converts to UTC first, then truncates to whole milliseconds since the Unix
                // epoch; 1970-01-01 00:00:01.5 UTC is written as 1500.
                writer.WriteRawValue(((long)(((DateTime)value).ToUniversalTime() - _epoch).TotalMilliseconds).ToString());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                                            JsonSerializer serializer)
            {
                if (reader.Value == null)
                    return null;

                // Expects an integer token, which the JSON reader supplies as a boxed long; the
                // result is a UTC DateTime.
                return _epoch.AddMilliseconds((long)reader.Value);
            }
        }

        /// <summary>
        /// Marker interface; MessageSerializer accepts any implementer and picks a route by its
        /// concrete type.
        /// </summary>
        public interface IQuateLinMessage { }

        public interface IQuateLinMessageCustomSerialization : IQuateLinMessage
        {
            /// <summary>
            /// When present, MessageSerializer calls this instead of using reflection, and its
            /// return value is sent unchanged.
            /// </summary>
            string Serialize();
            bool Deserialize(string data);
        }
    }
}
