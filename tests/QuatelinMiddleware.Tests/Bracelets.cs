using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using QUATELIN;
using QUATELIN.StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuatelinMiddleware.Tests
{
    /// <summary>
    /// Drives the middleware as its host does: client messages in, device packs answered by TouchDIVER stand-ins.
    /// </summary>
    public static class Bracelets
    {
        /// <summary>
        /// This is the same singleton the console host uses, and its state carries over from test
        /// to test, which is why Reset exists.
        /// </summary>
        public static readonly Communication Middleware = Communication._quatelinCommunication;
        public static readonly ConcurrentQueue<string> ToClient = new ConcurrentQueue<string>();
        public static readonly ConcurrentQueue<(byte[] pack, int deviceID)> ToDevices = new ConcurrentQueue<(byte[] pack, int deviceID)>();
        public static readonly ConcurrentQueue<Communication.DeviceStatusInfoFromMiddleware> StatusEvents = new ConcurrentQueue<Communication.DeviceStatusInfoFromMiddleware>();
        /// <summary>
        /// Indexed by device ID. A null slot has no bracelet, so packs sent to it are recorded in
        /// ToDevices but never answered.
        /// </summary>
        public static readonly TouchDiverStandIn[] StandIns = new TouchDiverStandIn[2];

        /// <summary>
        /// A static constructor runs once, so each handler is attached only once however many tests
        /// run.
        /// </summary>
        static Bracelets()
        {
            Middleware.MessageReceivedFromMiddleware += message => ToClient.Enqueue(message);
            Middleware.PackReceivedFromMiddleware += (pack, deviceID) =>
            {
                ToDevices.Enqueue((pack, deviceID));
                StandIns[deviceID]?.Receive(pack);
            };
            Status.deviceCurrentStatusReady += info => StatusEvents.Enqueue(info);
        }

        /// <summary>
        /// These are the settings the tests treat as healthy. ImuSampleRate 100 differs from the 50
        /// the handshake sets, so a test can see that the set step took effect.
        /// </summary>
        public static TouchDiverSettings Good(HAND_SIDE handSide = HAND_SIDE.RIGHT)
        {
            return new TouchDiverSettings { HandSide = handSide, Firmware = "2.1", ImuSampleRate = 100, Battery = 80, ToF = new[] { 40, 120, 200 } };
        }

        /// <summary>Disconnects every bracelet, stops tracking and forgets what was sent.</summary>
        public static void Reset()
        {
            // Queued answers are handed in while the bracelets still count as connected, before
            // their slots are emptied below.
            Pump();
            for (int deviceID = 0; deviceID < 2; deviceID++)
            {
                if (StandIns[deviceID] != null)
                    Middleware.DeviceInfoReady(new Communication.DeviceInfoEventArgs(false, deviceID, (int)StandIns[deviceID].Settings.HandSide));
                StandIns[deviceID] = null;
            }
            // Stops the connection timeout so that a bracelet from this test cannot be
            // disconnected during the next one.
            Communication.TimeoutOnConnection.Stop();
            // Three client messages in one string, separated by '~', undo calibration state.
            Client("StopCalibration~StopFromClient~ResetCalibration~");
            Communication.rawData2Client = false;
            // Both hands' previous calibration state is set back to -1.
            TrackingCommons.prevCalibrationState_dx = -1;
            TrackingCommons.prevCalibrationState_sx = -1;
            ActuationCommons.queueFirst.Clear();
            ActuationCommons.queueSecond.Clear();
            // The recorders are cleared last, so the messages, packs and status events caused by
            // the reset itself are dropped.
            ToClient.Clear();
            ToDevices.Clear();
            StatusEvents.Clear();
        }

        public static TouchDiverStandIn Connect(int deviceID, TouchDiverSettings settings, Func<byte[], byte[]> answerChange = null)
        {
            StandIns[deviceID] = new TouchDiverStandIn(settings);
            Middleware.DeviceInfoReady(new Communication.DeviceInfoEventArgs(true, deviceID, (int)settings.HandSide));
            StandIns[deviceID].Connect();
            // One Pump runs the whole handshake. Each answer can make the middleware send the next
            // request, and that request's answer is picked up by the same drain loop.
            Pump(answerChange);
            return StandIns[deviceID];
        }

        /// <summary>Hands every answer of the stand-ins to the middleware, as the host's loop does.</summary>
        public static void Pump(Func<byte[], byte[]> answerChange = null)
        {
            for (int deviceID = 0; deviceID < 2; deviceID++)
            {
                // Drains until the queue stays empty, so answers queued while earlier ones are
                // being handled are delivered too. Device 0 is drained before device 1.
                // answerChange can alter each answer before the middleware sees it, for example to
                // spoil its checksum.
                while (StandIns[deviceID] != null && StandIns[deviceID].TryTakeAnswer(out byte[] answer))
                    Middleware.ResponseEvents.OnResponseReceived(new ResponseEvents.ResponseReceivedEventArgs(answerChange == null ? answer : answerChange(answer), deviceID));
            }
        }

        /// <summary>Sends one act-and-track request to a running bracelet and hands its tracking pack in.</summary>
        public static void Track(int deviceID, Func<byte[], byte[]> answerChange = null)
        {
            StandIns[deviceID].Receive(new QuatelinSdkProtocol().RequestActAndTrackData(ActuationCommons.nullActPacket));
            Pump(answerChange);
        }

        public static void Client(string messages)
        {
            // Sent as ASCII bytes. Several messages can go in one call, joined by '~'.
            Middleware.SendFromSDKToMiddleware(Encoding.ASCII.GetBytes(messages));
        }

        public static string LastToClient(string start)
        {
            // Returns the latest match: either a message starting with the text or a JSON message
            // whose type equals it. Gives null if there is none.
            return ToClient.LastOrDefault(message => message.StartsWith(start) || message.Contains("\"type\":\"" + start + "\""));
        }

        /// <summary>Waits for the next message to the client that starts with the given text.</summary>
        public static string NextToClient(string start, int timeoutMs = 2000)
        {
            // Clearing first means only messages sent after the call count. Only prefixes match
            // here, not JSON types, and a timeout gives null.
            ToClient.Clear();
            string found = null;
            SpinWait.SpinUntil(() => (found = ToClient.FirstOrDefault(message => message.StartsWith(start))) != null, timeoutMs);
            return found;
        }

        public static List<byte[]> PacksTo(int deviceID)
        {
            // Returns the packs sent to one device, in the order they were sent.
            return ToDevices.Where(sent => sent.deviceID == deviceID).Select(sent => sent.pack).ToList();
        }
    }
}
