/*
 * Checks the client message layer. A raw data message survives a JSON round trip with ts as Unix
 * milliseconds in UTC, even when its time is local. Messages without data map to their type, the
 * colon-separated text form fills fields in order, and unknown or malformed input gives null.
 */
using System;
using Newtonsoft.Json.Linq;
using QUATELIN;
using Xunit;

namespace QuatelinMiddleware.Tests
{
    public class MessageTests
    {
        [Fact]
        public void JsonMessagesSurviveARoundTrip()
        {
            DateTime timestamp = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // The four TrackingData arguments go to Index, Thumb, a third field left unchecked,
            // and Palm, as the asserts below show.
            Messages.RawDataMessage message = QuatelinSdkProtocol.GenerateRawSensorData(HAND_SIDE.LEFT, timestamp,
                new TrackingData { accelX = 0.5f, TOF = 42 }, new TrackingData { gyroY = 7f }, new TrackingData(), new TrackingData { accelZ = -1f });

            string json = MessageSerializer.Serialize(message);
            JObject parsed = JObject.Parse(json);
            Assert.Equal("RAW_DATA", (string)parsed["type"]);
            // ts is the UTC instant in Unix milliseconds.
            Assert.Equal(new DateTimeOffset(timestamp).ToUnixTimeMilliseconds(), (long)parsed["ts"]);
            Assert.Equal("LEFT", (string)parsed["data"]["handSide"]);

            // The concrete class is picked from the type field.
            Messages.RawDataMessage back = Assert.IsType<Messages.RawDataMessage>(MessageFactory.Deserialize(json));
            Assert.Equal(HAND_SIDE.LEFT, back.HandSide);
            Assert.Equal(0.5f, back.Index.Accelerometer.X);
            Assert.Equal(42, back.Index.TimeOfFlight.Distance);
            Assert.Equal(7f, back.Thumb.Gyroscope.Y);
            Assert.Equal(-1f, back.Palm.Accelerometer.Z);

            // a local timestamp is written as the same instant
            string zone = Environment.GetEnvironmentVariable("TZ");
            // On Unix TimeZoneInfo.Local follows TZ, and ClearCachedData makes it read the
            // variable again. In January Rome is one hour ahead, so the local value reads
            // 04:04:05.
            Environment.SetEnvironmentVariable("TZ", "Europe/Rome");
            TimeZoneInfo.ClearCachedData();
            try
            {
                message.Timestamp = timestamp.ToLocalTime();
                // The serialised ts must equal the UTC one, so a local time must be converted, not
                // read as if it were UTC.
                Assert.Equal(new DateTimeOffset(timestamp).ToUnixTimeMilliseconds(), (long)JObject.Parse(MessageSerializer.Serialize(message))["ts"]);
            }
            finally
            {
                // The old zone and cache are restored even if the assert fails.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void MessagesWithoutDataDeserialiseToTheirType()
        {
            Messages.GetMiddlewareStatusMessage query = Assert.IsType<Messages.GetMiddlewareStatusMessage>(MessageFactory.Deserialize("{\"ts\":1000,\"type\":\"MW_GET_STATUS\"}"));
            // ts 1000 is one second after the Unix epoch, read as UTC.
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc), query.Timestamp);
            // Serialises back to the same text: ts first, then type, and no data field.
            Assert.Equal("{\"ts\":1000,\"type\":\"MW_GET_STATUS\"}", MessageSerializer.Serialize(query));
        }

        [Fact]
        public void CsvMessagesFillTheFieldsInOrder()
        {
            // A bare name with no fields gives its type.
            Assert.IsType<Messages.RawDataOnMessage>(MessageFactory.Deserialize("RAW_DATA_ON"));

            // Fields after ':' are assigned in order, and the first field of RAW_DATA is the hand
            // side.
            Messages.RawDataMessage message = Assert.IsType<Messages.RawDataMessage>(MessageFactory.Deserialize("RAW_DATA:LEFT"));
            Assert.Equal(HAND_SIDE.LEFT, message.HandSide);
        }

        [Fact]
        public void UnknownMessagesAreNull()
        {
            // An unknown JSON type, an unknown text name and malformed JSON all give null instead
            // of throwing.
            Assert.Null(MessageFactory.Deserialize("{\"type\":\"NOT_A_MESSAGE\"}"));
            Assert.Null(MessageFactory.Deserialize("NOT_A_MESSAGE:1"));
            Assert.Null(MessageFactory.Deserialize("{not json}"));
        }
    }
}
