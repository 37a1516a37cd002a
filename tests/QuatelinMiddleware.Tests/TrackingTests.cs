/*
 * Drives the middleware end to end through the Bracelets helpers. Bracelets are connected with
 * TouchDiverSettings, client commands ending in '~' are sent, and tracking packs are fed in with
 * Track. The messages returned to the client and the packs queued for each bracelet are then
 * checked. Much of this state lives in static fields of TrackingCommons and ActuationCommons, so
 * every test starts from Reset.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using QUATELIN;
using QUATELIN.StandIns;
using QuatelinSDK;
using Xunit;
using static QuatelinMiddleware.Tests.Bracelets;

namespace QuatelinMiddleware.Tests
{
    public class TrackingTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this clears the shared static state
        /// before every test.
        /// </summary>
        public TrackingTests()
        {
            Reset();
        }

        /// <summary>
        /// True once bracelet 0 has been sent the running-off command.
        /// </summary>
        private static bool RunningOffSent()
        {
            return PacksTo(0).Any(pack => pack.SequenceEqual(QuatelinSdkConstants.ENABLING_RUNNING_OFF));
        }

        [Fact]
        public void CalibrationRunsUntilTheAlgorithmReportsItDone()
        {
            Connect(0, Good());
            Client("StartCalibration~");

            Track(0);
            Assert.Equal("CalibrationStatus:0:1~", LastToClient("CalibrationStatus"));
            for (int step = 2; step <= 50; step++)
                Track(0);
            Assert.Null(LastToClient("CalibrationResult"));

            Track(0);
            Assert.Equal("CalibrationStatus:0:2~", LastToClient("CalibrationStatus"));
            Assert.Equal("CalibrationResult:0:0~", LastToClient("CalibrationResult"));
            Client("StopCalibration~");
            Assert.True(TrackingCommons.remote_algo_activated);
        }

        /// <summary>
        /// StartCalibration followed by StopCalibration or StopFromClient leaves the remote
        /// algorithm off. StartFromClient and the UI's StartCalibration both let a pack produce a
        /// Tracking line. ResetCalibration switches the algorithm off and sends all eight closures
        /// as 0.
        /// </summary>
        [Fact]
        public void CalibrationIsStoppedResetAndStartedFromTheUI()
        {
            Connect(0, Good());

            Client("StartCalibration~StopCalibration~");
            Assert.False(TrackingCommons.remote_algo_activated);
            Client("StartCalibration~StopFromClient~");
            Assert.False(TrackingCommons.remote_algo_activated);
            Client("StartFromClient~");
            Track(0);
            Assert.StartsWith("Tracking:TrackType1:215:", NextToClient("Tracking:"));
            Client("StopFromClient~");

            Middleware.SendMessageFromUIToMiddleware("StartCalibration");
            Assert.True(TrackingCommons.remote_algo_activated);
            Track(0);
            Assert.StartsWith("Tracking:TrackType1:215:", NextToClient("Tracking:"));

            Client("ResetCalibration~");
            Assert.False(TrackingCommons.remote_algo_activated);
            Assert.Equal("Tracking:TrackType1:0:0:0:0:0:0:0:0~", NextToClient("Tracking:"));
        }

        /// <summary>
        /// A right bracelet at index 0 and a left one at index 1, the left with its own ToF
        /// readings, each send one pack. Together they yield a single Tracking line of eight
        /// closures.
        /// </summary>
        [Fact]
        public void TrackingPacksBecomeTheClosuresOfTheirHand()
        {
            Connect(0, Good(HAND_SIDE.RIGHT));
            TouchDiverSettings left = Good(HAND_SIDE.LEFT);
            left.ToF = new[] { 200, 60, 10 };
            Connect(1, left);
            Client("StartCalibration~");

            Track(0);
            Track(1);

            Assert.Equal("Tracking:TrackType1:215:135:0:55:55:195:0:245~", NextToClient("Tracking:"));
        }

        /// <summary>
        /// Errors under the first mask are not counted: eleven packs send no stop. Under the second
        /// mask, ten packs still send nothing and the eleventh stops the bracelet and reports
        /// CONSECUTIVE_TRACKING_ERRORS. So the earlier eleven packs did not count toward the run.
        /// </summary>
        [Fact]
        public void ElevenSensorErrorsInARowOnAConnectedThimbleStopTheBracelet()
        {
            TouchDiverSettings settings = Good();
            settings.ThimblesConnected = new[] { true, true, false };
            settings.ErrorMask = 0b00000100;
            TouchDiverStandIn bracelet = Connect(0, settings);
            Client("StartCalibration~");

            for (int pack = 0; pack < 11; pack++)
                Track(0);
            Assert.False(RunningOffSent());

            bracelet.Settings.ErrorMask = 0b01000000;
            for (int pack = 0; pack < 10; pack++)
                Track(0);
            Assert.False(RunningOffSent());

            Track(0);
            Assert.True(RunningOffSent());
            Assert.Equal((int)StatusCode.CONSECUTIVE_TRACKING_ERRORS, (int)JObject.Parse(LastToClient("MW_STATUS").TrimEnd('~'))["data"]["statusCode"]);
        }

        [Fact]
        public void RawDataFollowsEachTrackingSampleWhileOn()
        {
            Connect(0, Good());

            Client("RAW_DATA_ON~");
            Assert.True(TrackingCommons.remote_algo_activated);
            // Bytes 7-8 and 13-14 are read as signed little-endian 16-bit values: 0x2000 is 8192
            // and 0xFF9C is -100. The expected 0.999424 and -7.0 are these times 0.000122 and
            // 0.07.
            Track(0, pack =>
            {
                pack[7] = 0x00;
                pack[8] = 0x20;
                pack[13] = 0x9C;
                pack[14] = 0xFF;
                return pack;
            });

            JToken data = JObject.Parse(LastToClient("RAW_DATA").TrimEnd('~'))["data"];
            Assert.Equal("RIGHT", (string)data["handSide"]);
            Assert.Equal(0.999424, (double)data["index"]["accelerometer"]["x"], 5);
            Assert.Equal(-7.0, (double)data["index"]["gyroscope"]["x"], 5);
            Assert.Equal(40, (int)data["index"]["timeOfFlight"]["distance"]);
            Assert.Equal(120, (int)data["thumb"]["timeOfFlight"]["distance"]);
            Assert.Equal(200, (int)data["middle"]["timeOfFlight"]["distance"]);

            Client("RAW_DATA_OFF~");
            // Clearing first keeps a RAW_DATA message sent before RAW_DATA_OFF from satisfying the
            // final check.
            ToClient.Clear();
            Track(0);
            Assert.Null(LastToClient("RAW_DATA"));
        }

        private static readonly ACTUATION_POINT[] packOrder = { ACTUATION_POINT.INDEX, ACTUATION_POINT.THUMB, ACTUATION_POINT.MIDDLE, ACTUATION_POINT.PALM };

        /// <summary>
        /// Returns the given point's 8-byte block from the most recently queued pack.
        /// </summary>
        private static byte[] Bytes(LinkedList<byte[]> queue, ACTUATION_POINT point)
        {
            return queue.Last.Value.Skip(8 * System.Array.IndexOf(packOrder, point)).Take(8).ToArray();
        }

        /// <summary>
        /// Right-hand commands land in queueFirst and left-hand ones in queueSecond. Force maps
        /// onto 126..250, so 0.5 gives 126 + 0.5 × 124 = 188 (0xBC) and 0.8 gives 225 (0xE1).
        /// Temperatures 0.4 and 0.8 become 50 and 100 in byte 6. Texture fractions 0.2 and 0.5
        /// become 50 and 125, with 80 in byte 2 and the id in byte 7. A trailing point limits a
        /// command to that block.
        /// </summary>
        [Fact]
        public void ActuationCommandsChangeThePackOfTheirHand()
        {
            TouchDiverSettings lowBattery = Good(HAND_SIDE.LEFT);
            lowBattery.Battery = 5;
            Connect(1, lowBattery);
            Connect(0, Good(HAND_SIDE.RIGHT));
            LinkedList<byte[]> right = ActuationCommons.queueFirst;
            LinkedList<byte[]> left = ActuationCommons.queueSecond;
            Client("StartCalibration~");

            Client("force:0.5:0.8:0:RIGHT~");
            Assert.All(packOrder, point => Assert.Equal(new byte[] { 0xBC, 0xE1 }, Bytes(right, point).Take(2)));

            Client("force:1:1:0:LEFT:THUMB~");
            Assert.Equal(new byte[] { 250, 250 }, Bytes(left, ACTUATION_POINT.THUMB).Take(2));
            Assert.NotEqual(new byte[] { 250, 250 }, Bytes(left, ACTUATION_POINT.INDEX).Take(2));
            Assert.Equal(new byte[] { 0xBC, 0xE1 }, Bytes(right, ACTUATION_POINT.THUMB).Take(2));

            Client("temperature:0.4:RIGHT:INDEX~temperature:0.8:LEFT~");
            Assert.Equal(50, Bytes(right, ACTUATION_POINT.INDEX)[6]);
            Assert.NotEqual(50, Bytes(right, ACTUATION_POINT.THUMB)[6]);
            Assert.All(packOrder, point => Assert.Equal(100, Bytes(left, point)[6]));

            Client("texture:7:0.2:0:0.5:80:LEFT~");
            Assert.All(packOrder, point => Assert.Equal(new byte[] { 80, 50, 0, 125 }, Bytes(left, point).Skip(2).Take(4)));
            Assert.All(packOrder, point => Assert.Equal(7, Bytes(left, point)[7]));

            Client("all:0.5:0.5:0:0.4:9:0.2:0:0.5:RIGHT~all:1:1:0:0:3:0:0:0:RIGHT:PALM~");
            Assert.Equal(new byte[] { 0xBC, 0xBC, 100, 50, 0, 125, 50, 9 }, Bytes(right, ACTUATION_POINT.MIDDLE));
            Assert.Equal(new byte[] { 250, 250, 100, 0, 0, 0, 0, 3 }, Bytes(right, ACTUATION_POINT.PALM));

            // stopForce sets both force bytes to 126. stopTemperature writes 255 to byte 6 of the
            // named point only. stopTexture restores 100, 125, 0, 125 with id 255 and keeps the
            // left temperature of 100.
            Client("stopForce:RIGHT~stopTemperature:RIGHT:INDEX~stopTexture:LEFT~");
            Assert.All(packOrder, point => Assert.Equal(new byte[] { 126, 126 }, Bytes(right, point).Take(2)));
            Assert.Equal(255, Bytes(right, ACTUATION_POINT.INDEX)[6]);
            Assert.Equal(50, Bytes(right, ACTUATION_POINT.MIDDLE)[6]);
            Assert.All(packOrder, point => Assert.Equal(new byte[] { 100, 125, 0, 125, 100, 255 }, Bytes(left, point).Skip(2)));

            // Once the left bracelet is reported gone, LEFT force commands queue nothing.
            Middleware.DeviceInfoReady(new Communication.DeviceInfoEventArgs(false, 1, (int)HAND_SIDE.LEFT));
            left.Clear();
            Client("force:1:1:0:LEFT~");
            Assert.Empty(left);
        }
    }
}
