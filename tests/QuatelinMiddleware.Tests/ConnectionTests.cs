using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QUATELIN;
using QUATELIN.StandIns;
using QuatelinSDK;
using Xunit;
using static QuatelinMiddleware.Tests.Bracelets;

namespace QuatelinMiddleware.Tests
{
    public class ConnectionTests
    {
        private readonly QuatelinSdkProtocol protocol = new QuatelinSdkProtocol();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a fresh Reset.
        /// </summary>
        public ConnectionTests()
        {
            Reset();
        }

        private static JToken Data(string message)
        {
            // Strips the trailing '~' separator and returns the JSON message's data object.
            return JObject.Parse(message.TrimEnd('~'))["data"];
        }

        [Fact]
        public void StartLeavesTheMiddlewareIdleWithItsTrackingStreamRunning()
        {
            Assert.NotNull(Middleware._trackingBridge);
            Assert.NotNull(Middleware.Status);
            Assert.NotNull(ActuationCommons.firstTouchDIVER);
            Assert.NotNull(ActuationCommons.secondTouchDIVER);
            Assert.Equal(STATUS.IDLE, Status._statusDevices.status);
            // A zeroed tracking line reaches the client with no bracelet connected, within the
            // two-second wait.
            Assert.Equal("Tracking:TrackType1:0:0:0:0:0:0:0:0~", NextToClient("Tracking:"));
        }

        [Fact]
        public void ConnectingABraceletRunsTheHandshakeUntilRunning()
        {
            TouchDiverStandIn bracelet = Connect(0, Good());

            // The exact handshake: read the firmware, read the IMU rate, set it to 50 on all
            // three, read it again, read the device status, then enable running.
            Assert.Equal(new[]
            {
                protocol.RequestConfigParams(ConfigParam.FW_REVISION),
                protocol.RequestConfigParams(ConfigParam.IMU_SAMPLE_RATE),
                protocol.RequestSetParam(ConfigParam.IMU_SAMPLE_RATE, new byte[] { 50, 50, 50 }),
                protocol.RequestConfigParams(ConfigParam.IMU_SAMPLE_RATE),
                protocol.RequestGetDeviceStatus(),
                QuatelinSdkConstants.ENABLING_RUNNING_ON
            }, PacksTo(0));
            Assert.Equal(50, bracelet.Settings.ImuSampleRate);
            Assert.True(bracelet.Running);
            Assert.Equal(new[] { CURRENT_STATUS.CONNECTING, CURRENT_STATUS.CONNECTED }, StatusEvents.Select(e => e.CurrentStatus));
            JToken status = Data(LastToClient("MW_STATUS"));
            Assert.Equal("RUNNING", (string)status["status"]);
            Assert.Equal(0, (int)status["statusCode"]);
            Assert.Equal("RIGHT", (string)status["connectedDevices"].Single()["handSide"]);
        }

        [Fact]
        public void TheSecondBraceletGetsTheOtherHand()
        {
            Connect(0, Good(HAND_SIDE.RIGHT));
            // Both bracelets claim RIGHT. The middleware gives the second one LEFT, and the status
            // lists them in device order.
            Connect(1, Good(HAND_SIDE.RIGHT));

            Assert.Equal(HAND_SIDE.LEFT, ActuationCommons.secondTouchDIVER.handSide);
            Assert.Contains(StatusEvents, e => e.DeviceID == DeviceID.Second && e.CurrentStatus == CURRENT_STATUS.CONNECTED);
            Assert.Equal(new[] { "RIGHT", "LEFT" }, Data(LastToClient("MW_STATUS"))["connectedDevices"].Select(d => (string)d["handSide"]));
        }

        [Theory]
        [InlineData("{'Battery':5}", StatusCode.BATTERY_TOO_LOW, true)]
        [InlineData("{'ThimblesConnected':[false,false,false]}", StatusCode.CONNECT_THIMBLE, true)]
        [InlineData("{'WrongThimble':true}", StatusCode.WRONG_THIMBLES, true)]
        [InlineData("{'Charger':true}", StatusCode.RUNNING_DEVICE_CHARGING, true)]
        [InlineData("{'Firmware':'1.9'}", StatusCode.FIRMWARE_COMPATIBILITY, false)]
        public void ABraceletInABadStateIsReported(string badState, StatusCode expected, bool runningOff)
        {
            TouchDiverSettings settings = Good();
            JsonConvert.PopulateObject(badState, settings);

            Connect(0, settings);

            Assert.Equal((int)expected, (int)Data(LastToClient("MW_STATUS"))["statusCode"]);
            Assert.Equal(runningOff, PacksTo(0).Any(pack => pack.SequenceEqual(QuatelinSdkConstants.ENABLING_RUNNING_OFF)));

            // a good bracelet connecting next is not refused for the other one's state
            Connect(1, Good(HAND_SIDE.LEFT));
            Assert.DoesNotContain(PacksTo(1), pack => pack.SequenceEqual(QuatelinSdkConstants.ENABLING_RUNNING_OFF));
        }

        [Fact]
        public void FirmwareIsComparedAsAVersionOnAllThreeThimbles()
        {
            // The firmware answer's payload is the parameter id, then a major and a minor for each
            // thimble. answer[7] is the second thimble's major, set to 3 so the three versions no
            // longer agree. The checksum is recomputed so the pack still passes.
            Connect(0, Good(), answer =>
            {
                if (answer[1] == (byte)MESSAGE.GetConfigParam && answer[4] == (byte)ConfigParam.FW_REVISION)
                {
                    answer[7] = 3;
                    answer[answer.Length - 1] = protocol.ComputePackChecksum(answer, answer.Length - 2);
                }
                return answer;
            });
            Assert.Equal((int)StatusCode.FIRMWARE_COMPATIBILITY, (int)Data(LastToClient("MW_STATUS"))["statusCode"]);
            // The handshake still goes on to the device status request after the firmware result.
            Assert.Contains(protocol.RequestGetDeviceStatus(), PacksTo(0));
            Reset();

            TouchDiverSettings settings = Good();
            // As a version, 1.10 is older than 2.0. Under de-DE the dot is a group separator, so a
            // culture-sensitive number parse would not read it as 1.10, yet the refusal must hold.
            settings.Firmware = "1.10";
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Connect(0, settings);
            }
            finally
            {
                // Restored in finally, so a failure cannot leave later tests running under the
                // German culture.
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal((int)StatusCode.FIRMWARE_COMPATIBILITY, (int)Data(LastToClient("MW_STATUS"))["statusCode"]);
        }

        [Fact]
        public void ARefusedBraceletResetsOnlyTheActuationOfItsOwnHand()
        {
            // This object is used in both halves. Because the second slot gets the other hand, the
            // refused bracelet's hand is always opposite the good one's.
            TouchDiverSettings lowBattery = Good(HAND_SIDE.LEFT);
            lowBattery.Battery = 5;
            // The good RIGHT bracelet owns queueFirst. It is cleared after StartCalibration, so
            // only something the refusal adds could show.
            Connect(1, Good(HAND_SIDE.RIGHT));
            Client("StartCalibration~");
            ActuationCommons.queueFirst.Clear();
            Connect(0, lowBattery);
            Assert.Empty(ActuationCommons.queueFirst);
            Reset();

            // The mirror case: the good LEFT bracelet in slot 0 owns queueSecond, and the refused
            // one in slot 1 is made RIGHT.
            Connect(0, Good(HAND_SIDE.LEFT));
            Client("StartCalibration~");
            ActuationCommons.queueSecond.Clear();
            Connect(1, lowBattery);
            Assert.Empty(ActuationCommons.queueSecond);
        }

        [Fact]
        public void AFailedImuRateSetDisconnectsTheBracelet()
        {
            Connect(0, Good(), answer =>
            {
                // XOR with 0xFF always changes the checksum byte, so the set confirmation fails
                // its check.
                if (answer[1] == (byte)MESSAGE.SetConfigParam)
                    answer[answer.Length - 1] ^= 0xFF;
                return answer;
            });

            Assert.Equal((int)StatusCode.SET_IMU_SAMPLE_RATE_ERROR, (int)Data(LastToClient("MW_STATUS"))["statusCode"]);
            // Switching the bracelet off is the very last pack it receives.
            Assert.Equal(QuatelinSdkConstants.ENABLING_RUNNING_OFF, PacksTo(0).Last());
        }

        [Fact]
        public void BraceletsThatNeverConfirmAreDisconnectedAfterTheTimeout()
        {
            TouchDiverSettings silent = Good();
            silent.Confirms = false;
            TouchDiverSettings silentLeft = Good(HAND_SIDE.LEFT);
            silentLeft.Confirms = false;

            Connect(0, silent);
            // The second bracelet connects 2 s after the first, and neither one ever confirms.
            Thread.Sleep(2000);
            Stopwatch sinceSecond = Stopwatch.StartNew();
            Connect(1, silentLeft);

            // Right after the second connection, nothing has timed out yet.
            Assert.DoesNotContain(StatusEvents, e => e.CurrentStatus == CURRENT_STATUS.DISCONNECTED);
            Assert.True(SpinWait.SpinUntil(() => StatusEvents.Count(e => e.CurrentStatus == CURRENT_STATUS.DISCONNECTED) == 2, 8000));
            // The later of the two disconnections comes at least 4.5 s after the second connection
            // and within the 8 s wait.
            Assert.True(sinceSecond.ElapsedMilliseconds >= 4500, sinceSecond.ElapsedMilliseconds + " ms");
            Reset();

            // a bracelet that reaches RUNNING leaves the other one's timeout running
            Connect(1, silentLeft);
            Connect(0, Good());
            // The silent bracelet is still dropped within 7 s, even though slot 0 reached RUNNING.
            Assert.True(SpinWait.SpinUntil(() => StatusEvents.Any(e => e.DeviceID == DeviceID.Second && e.CurrentStatus == CURRENT_STATUS.DISCONNECTED), 7000));
        }

        [Fact]
        public void StatusQueriesAreAnswered()
        {
            Connect(0, Good());
            ToClient.Clear();

            // Two JSON queries in one client call, separated by '~'.
            Client("{\"type\":\"MW_GET_STATUS\"}~{\"type\":\"DEVICES_GET_STATUS\"}~");

            Assert.Equal("RUNNING", (string)Data(LastToClient("MW_STATUS"))["status"]);
            JToken device = Data(LastToClient("DEVICES_STATUS"))["devices"].Single();
            Assert.Equal(80, (int)device["batteryLevel"]);
            Assert.Equal("Firmware: 2.1", (string)device["firmwareVersion"]);
            // These are the connected thimbles, in the order the answer lists them.
            Assert.Equal(new[] { "INDEX", "THUMB", "MIDDLE" }, device["thimbles"].Where(t => (bool)t["connected"]).Select(t => (string)t["id"]));
        }

        [Fact]
        public void DisconnectingTheLastBraceletLeavesTheMiddlewareIdle()
        {
            Connect(0, Good(HAND_SIDE.RIGHT));
            Connect(1, Good(HAND_SIDE.LEFT));

            Middleware.DeviceInfoReady(new Communication.DeviceInfoEventArgs(false, 0, (int)HAND_SIDE.RIGHT));
            // With one bracelet left the middleware stays RUNNING, but the removed one is marked
            // as not connected.
            Assert.Equal("RUNNING", (string)Data(LastToClient("MW_STATUS"))["status"]);
            Assert.False(ActuationCommons.firstTouchDIVER.isConnected);

            Middleware.DeviceInfoReady(new Communication.DeviceInfoEventArgs(false, 1, (int)HAND_SIDE.LEFT));
            JToken status = Data(LastToClient("MW_STATUS"));
            // After the last bracelet goes, it is IDLE with an empty device list.
            Assert.Equal("IDLE", (string)status["status"]);
            Assert.Empty(status["connectedDevices"]);
        }

        [Fact]
        public void RequestsAndResponsesAreLogged()
        {
            List<QuatelinLogger.LogInformation> logs = new List<QuatelinLogger.LogInformation>();
            QuatelinLogger.dLogInformation<QuatelinLogger.LogInformation> collect = log => logs.Add(log);
            // The collector is subscribed only while connecting and removed in finally, so the
            // static event does not keep feeding this list in later tests.
            QuatelinLogger.LogInfoReady += collect;
            try
            {
                Connect(0, Good());
            }
            finally
            {
                QuatelinLogger.LogInfoReady -= collect;
            }

            // The firmware request is logged at DEBUG as a REQ for the first device, with its
            // content as the pack in Utils.logHexPack format. The EnableRunning response is logged
            // as a RES.
            Assert.Contains(logs, log => log.LogLevel == LogLevel.DEBUG && log.PackTag == PackTag.REQ && log.DeviceID == DeviceID.First
                && log.PackDescription == PackDescription.GetConfigParam_FV && log.Content == Utils.logHexPack(protocol.RequestConfigParams(ConfigParam.FW_REVISION)));
            Assert.Contains(logs, log => log.PackTag == PackTag.RES && log.PackDescription == PackDescription.EnableRunning);
        }
    }
}
