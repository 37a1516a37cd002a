/*
 * Bridges the client link, the device SDK and the tracking code through one lazily created
 * instance. Text from the client arrives in SendFromSDKToMiddleware, is split on '~' and is parsed
 * by parseReceivedMessage into actuation, calibration and tracking commands, or into deserialized
 * status requests. Binary device responses come back through ResponseEvents into
 * SendMessageToMiddleware, which dispatches them by message ID to the Status handlers. Outbound
 * text and packs leave only by raising events. Start must run before any response is routed,
 * because it creates Status, both TouchDIVER objects and the connection timer that DeviceInfoReady
 * restarts and TimeoutOnConnection_Elapsed checks.
 */
using static QUATELIN.Messages;
using System;
using System.Text;
using System.Timers;
using UnityEngine;

namespace QUATELIN
{
    public class Communication
    {

        public QuatelinSdkProtocol quatelinSdkProtocol = new QuatelinSdkProtocol();
        /// <summary>
        /// Created and started in Start; nothing else in this class reads it.
        /// </summary>
        public TrackingBridge _trackingBridge;
        /// <summary>
        /// Start subscribes to this, so every raised response pack is routed through
        /// SendMessageToMiddleware with its device index.
        /// </summary>
        public ResponseEvents ResponseEvents = new ResponseEvents();
        public Sender Sender = new Sender();
        public QuatelinLogger QuatelinLogger = new QuatelinLogger();
        /// <summary>
        /// Null until Start runs, yet SendMessageToMiddleware calls it for every status, firmware
        /// and IMU response, so Start must have run first.
        /// </summary>
        public Status Status;

        //timeout on connection
        public static System.Timers.Timer TimeoutOnConnection;

        public static Communication QUATELINCommunication;
        /// <summary>
        /// Creates the shared instance on first access and runs its Start once; later reads return
        /// the same object.
        /// </summary>
        public static Communication _quatelinCommunication
        {
            get
            {
                if(QUATELINCommunication == null)
                {
                    // The backing field is set before Start runs, so calls made during Start that
                    // read _quatelinCommunication again get this instance instead of creating and
                    // starting another. Status.NotifyStatus is one such call, since it reaches
                    // SendMessageToSDK through the property.
                    QUATELINCommunication = new Communication();
                    _quatelinCommunication.Start();
                }
                return QUATELINCommunication;
            }
        }

        /// <summary>
        /// Frames one text message with the '~' terminator and hands it to subscribers of
        /// MessageReceivedFromMiddleware; with no subscriber the text is only logged.
        /// </summary>
        public void SendMessageToSDK(string message)
        {
            // Appends the terminator only when it is missing, so "abc" becomes "abc~" and "abc~"
            // is left as is; callers may pass either form.
            if (!message.EndsWith('~'.ToString())) message += '~'.ToString();
            QuatelinLogger.Log(LogLevel.VERBOSE, PackTag.TO_CLIENT, message, QUATELIN.DeviceID.Unknown, PackDescription.None);
            MessageReceivedFromMiddleware?.Invoke(message);
        }

        /// <summary>
        /// Serializes the message twice, once for the log and once to send; the appended '~' makes
        /// the string overload skip adding a second terminator.
        /// </summary>
        public void SendMessageToSDK(IQuateLinMessage message)
        {
            QuatelinLogger.Log(LogLevel.VERBOSE, PackTag.TO_CLIENT, MessageSerializer.Serialize(message), DeviceID.Unknown, PackDescription.None);
            SendMessageToSDK(MessageSerializer.Serialize(message) + '~'.ToString());
        }

        /// <summary>
        /// Raises PackReceivedFromMiddleware with the raw pack and the target device index; the
        /// pack is not logged here, so callers log it themselves after sending.
        /// </summary>
        public void SendPackToSDK(byte[] pack, int ID)
        {
            PackReceivedFromMiddleware?.Invoke(pack, ID);
        }

        //Messages from SDK to MIDDLEWARE
        public void SendMessageToMiddleware(byte[] dataBytes, int deviceID)
        {
            // Routes a device response by its message ID byte. Each known ID is logged as a hex
            // dump and passed to its handler: tracking packs go to ManageTrackingMessage, and
            // connect, status, enable-running and configuration replies go to Status, which
            // continues the connect handshake from there.
            switch (Utils.GetMessageID(dataBytes))
            {
                // Tracking message
                case (byte)MESSAGE.Tracking:
                    QuatelinLogger.Log(LogLevel.DEBUG, PackTag.RES, Utils.logHexPack(dataBytes), (DeviceID)deviceID, PackDescription.TrackingPack);
                    ManageTrackingMessage(dataBytes, deviceID);
                    break;
                // Get Device Status Message
                case (byte)MESSAGE.GetDeviceStatus:
                    QuatelinLogger.Log(LogLevel.DEBUG, PackTag.RES, Utils.logHexPack(dataBytes), (DeviceID)deviceID, PackDescription.GetDeviceStatus);
                    Status.ManageStatusMessage(dataBytes, deviceID);
                    break;
                // Enable Running Status Message
                case (byte)MESSAGE.EnableRunning:
                    QuatelinLogger.Log(LogLevel.DEBUG, PackTag.RES, Utils.logHexPack(dataBytes), (DeviceID)deviceID, PackDescription.EnableRunning);
                    Status.ManageEnableRunningResponse(dataBytes, deviceID);
                    break;
                // ConnectConfirm message
                case (byte)MESSAGE.ConnectConfirm:
                    QuatelinLogger.Log(LogLevel.DEBUG, PackTag.RES, Utils.logHexPack(dataBytes), (DeviceID)deviceID, PackDescription.ConnectConfirm);
                    Status.ManageConnectConfirm(dataBytes, deviceID);
                    break;
                // Get Configuration Parameter Message
                case (byte)MESSAGE.GetConfigParam:
                    // Configuration replies are dispatched a second time by their parameter ID;
                    // any parameter other than the ones listed falls through silently, without a
                    // log entry.
                    switch (Utils.GetConfigParamID(dataBytes))
                    {
                        case (byte)ConfigParam.FW_REVISION:
                            QuatelinLogger.Log(LogLevel.DEBUG, PackTag.RES, Utils.logHexPack(dataBytes), (DeviceID)deviceID, PackDescription.GetConfigParam_FV);
                            Status.ManageDeviceFirmwareResponse(dataBytes, deviceID);
                            break;
                        case (byte)ConfigParam.IMU_SAMPLE_RATE:
                            QuatelinLogger.Log(LogLevel.DEBUG, PackTag.RES, Utils.logHexPack(dataBytes), (DeviceID)deviceID, PackDescription.ImuSampleRateSelection);
                            Status.ManageGetImuSampleRateResponse(dataBytes, deviceID);
                            break;
                    }
                    break;
                // Set Configuration Parameter Message
                case (byte)MESSAGE.SetConfigParam:
                    switch (Utils.GetConfigParamID(dataBytes))
                    {
                        case (byte)ConfigParam.IMU_SAMPLE_RATE:
                            QuatelinLogger.Log(LogLevel.DEBUG, PackTag.RES, Utils.logHexPack(dataBytes), (DeviceID)deviceID, PackDescription.ImuSampleRateSelection);
                            Status.ManageSetImuSampleRateResponse(dataBytes, deviceID);
                            break;
                    }
                    break;
                //Actuation Message
                case (byte)MESSAGE.ActuationRequest:

                    // Actuation replies and unrecognised message IDs are dropped without being
                    // logged.
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Decodes a buffer from the client as ASCII and parses each '~'-terminated message in
        /// order. Each buffer is handled on its own, and nothing carries over to the next call. An
        /// exception stops the remaining messages of that buffer and is written to the Unity log.
        /// </summary>
        public void SendFromSDKToMiddleware(byte[] receivedData)
        {
            // possible errors arise here, TCP may concatenate message...

            try
            {
                int nBytes = receivedData.Length;

                string receivedMessage = Encoding.ASCII.GetString(receivedData, 0, nBytes);

                // Empty pieces are skipped below, so "StartFromClient~StopFromClient~" gives two
                // messages; the trailing empty piece is ignored, as are pieces from "~~".
                string[] messages = receivedMessage.Split('~');

                foreach (string rMessage in messages)
                {
                    if(rMessage.Length > 0)
                    {
                        parseReceivedMessage(rMessage);

                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("Exception while parsing message sent from SDK to Middleware: " + e.Message);
            }
        }

        /// <summary>
        /// Only "StartCalibration" has an effect, and it calls StartTracking directly, without the
        /// calibration flag checks that the same text goes through in parseReceivedMessage.
        /// </summary>
        public void SendMessageFromUIToMiddleware(string message)
        {
            switch (message)
            {
                case "StartCalibration":
                    StartTracking();
                    break;
            }
        }

        /// <summary>
        /// Set by RawDataOnMessage and cleared by RawDataOffMessage in parseReceivedMessage; it is
        /// static, so all instances share it.
        /// </summary>
        public static bool rawData2Client = false;

        /// <summary>
        /// Carries the framed text messages produced by SendMessageToSDK.
        /// </summary>
        public event Action<string> MessageReceivedFromMiddleware;
        /// <summary>
        /// Carries raw request packs and the device index they target.
        /// </summary>
        public event Action<byte[], int> PackReceivedFromMiddleware;
        /// <summary>
        /// Carries raw tracking packs with their device index; it is raised only while remote
        /// tracking is active.
        /// </summary>
        public event Action<byte[], int> TrackingMessageReceivedFromSDK;

        private void OnTrackingReceivedFromSDK(TrackingCommons.TrackingInputPayload trackingPayload)
        {
            TrackingMessageReceivedFromSDK?.Invoke(trackingPayload.FingerTrackingInputs, trackingPayload.DeviceID);
        }

        /// <summary>
        /// Forwards a tracking pack only while TrackingCommons.remote_algo_activated is set and
        /// drops it otherwise. The flag is set by StartTracking or StartFromClient and cleared by
        /// StopFromClient or StopCalibration.
        /// </summary>
        private void ManageTrackingMessage(byte[] dataPack, int device_ID)
        {
            if (TrackingCommons.remote_algo_activated)
            {
                TrackingCommons.TrackingInputPayload pl = new TrackingCommons.TrackingInputPayload
                {
                    FingerTrackingInputs = dataPack,
                    DeviceID = device_ID
                };

                OnTrackingReceivedFromSDK(pl);
            }
        }

        /// <summary>
        /// Wires up the response route, creates Status and the two TouchDIVER objects, and sends a
        /// forced IDLE status to the client. It also prepares the connection timer without starting
        /// it.
        /// </summary>
        public void Start()
        {
            _trackingBridge = new TrackingBridge();
            _trackingBridge.Start();
            ResponseEvents.ResponseReceived += (sender, e) => SendMessageToMiddleware(e.DataBytes, e.DeviceID);

            Status = new Status();

            // Device index 0 starts as the right hand and index 1 as the left; DeviceInfoReady and
            // ManageConnectConfirm may change these sides later.
            ActuationCommons.firstTouchDIVER = (new TouchDIVER(HAND_SIDE.RIGHT, DeviceID.First));
            ActuationCommons.secondTouchDIVER = (new TouchDIVER(HAND_SIDE.LEFT, DeviceID.Second));

            // Forced, so the client gets the initial IDLE status even if it matches the last
            // message sent.
            QUATELIN.Status._statusDevices.status = STATUS.IDLE;
            QUATELIN.Status.NotifyStatus(true);


            //connection timeout
            TimeoutOnConnection = new System.Timers.Timer(5000);
            // The interval is 5000 ms. Only DeviceInfoReady starts the timer, when a device begins
            // connecting, and the Elapsed handler stops it at the end of each check, so it does
            // not keep firing.
            TimeoutOnConnection.AutoReset = true;
            TimeoutOnConnection.Elapsed += TimeoutOnConnection_Elapsed;
        }

        /// <summary>
        /// Enables forwarding of tracking packs without resetting or initializing the tracking
        /// state, unlike StartTracking.
        /// </summary>
        private void StartFromClientReceived()
        {
            TrackingCommons.remote_algo_activated = true;
        }

        private void StopFromClientReceived()
        {
            TrackingCommons.remote_algo_activated = false;
        }

        /// <summary>
        /// Parses one message of the form head:arg1:arg2. Known heads are handled here and return;
        /// any other text falls through to MessageFactory.Deserialize.
        /// </summary>
        void parseReceivedMessage(string msg)
        {
            // For example, "force:a:b:c:d" splits into five elements, with "force" as the head.
            string[] msgElts = msg.Split(':');

            if (msgElts.Length < 1)
            {
                //error
                return;
            }

            string msgHead = msgElts[0];

            QuatelinLogger.Log(LogLevel.VERBOSE, PackTag.FROM_ClIENT, msgHead, DeviceID.Unknown, PackDescription.None);

            switch (msgHead)
            {
                // Actuation
                case "force":
                    // A force command needs four arguments after the head and passes a fifth one
                    // on when present; any elements past that are ignored. Example:
                    // "force:a:b:c:d" has length 5 and uses the four-argument call.
                    if (msgElts.Length < 5) return;
                    if (msgElts.Length == 5)
                        ActuationCommons.setForce(msgElts[1], msgElts[2], msgElts[3], msgElts[4]);
                    else
                        ActuationCommons.setForce(msgElts[1], msgElts[2], msgElts[3], msgElts[4], msgElts[5]);
                    return;

                case "temperature":
                    // Temperature takes two arguments and an optional third; a message with fewer
                    // than two is ignored.
                    if (msgElts.Length < 3) return;
                    if (msgElts.Length == 3)
                        ActuationCommons.setTemperature(msgElts[1], msgElts[2]);
                    else
                        ActuationCommons.setTemperature(msgElts[1], msgElts[2], msgElts[3]);
                    return;

                case "texture":
                    // Texture takes six arguments and an optional seventh; a message with fewer
                    // than six is ignored.
                    if (msgElts.Length < 7) return;
                    if (msgElts.Length == 7)
                        ActuationCommons.setTexture(msgElts[1], msgElts[2], msgElts[3], msgElts[4], msgElts[5], msgElts[6]);
                    else
                        ActuationCommons.setTexture(msgElts[1], msgElts[2], msgElts[3], msgElts[4], msgElts[5], msgElts[6], msgElts[7]);
                    return;

                // overall actuation: force, temperature and texture together
                case "all":
                    // Elements 1 to 3 go to force, 4 to temperature and 5 to 8 to texture. Element
                    // 9, and element 10 when present, is passed as the trailing argument to all
                    // three. Texture also gets the fixed "100" in its fifth place. A message with
                    // fewer than nine arguments is ignored.
                    if (msgElts.Length < 10)
                    {
                        return;
                    }

                    if (msgElts.Length == 10)
                    {
                        ActuationCommons.setForce(msgElts[1], msgElts[2], msgElts[3], msgElts[9]);
                        ActuationCommons.setTemperature(msgElts[4], msgElts[9]);
                        ActuationCommons.setTexture(msgElts[5], msgElts[6], msgElts[7], msgElts[8], "100", msgElts[9]);
                    }
                    else
                    {
                        ActuationCommons.setForce(msgElts[1], msgElts[2], msgElts[3], msgElts[9], msgElts[10]);
                        ActuationCommons.setTemperature(msgElts[4], msgElts[9], msgElts[10]);
                        ActuationCommons.setTexture(msgElts[5], msgElts[6], msgElts[7], msgElts[8], "100", msgElts[9], msgElts[10]);
                    }

                    return;
                // Calibration

                case "StartCalibration":
                    // Every StartCalibration marks both devices calibrated and clears the
                    // stop-calibration flags. Tracking is restarted only when the start flags are
                    // not already both set, so a second StartCalibration before any
                    // StopCalibration leaves running tracking as it is.
                    ActuationCommons.firstTouchDIVER.IsCalibrated = true;
                    ActuationCommons.secondTouchDIVER.IsCalibrated = true;
                    TrackingCommons.StopReceivingStopCalibration_dx = false;
                    TrackingCommons.StopReceivingStopCalibration_sx = false;
                    if (!(TrackingCommons.StopReceivingStartCalibration_dx && TrackingCommons.StopReceivingStartCalibration_sx))
                    {
                        TrackingCommons.StopReceivingStartCalibration_dx = true;
                        TrackingCommons.StopReceivingStartCalibration_sx = true;
                        StartTracking();
                    }
                    return;

                case "StopCalibration":
                    // Clearing the start flags lets the next StartCalibration restart tracking.
                    // Remote tracking is turned off unless both stop-calibration flags are set.
                    TrackingCommons.StopReceivingStartCalibration_dx = false;
                    TrackingCommons.StopReceivingStartCalibration_sx = false;
                    if (!(TrackingCommons.StopReceivingStopCalibration_dx && TrackingCommons.StopReceivingStopCalibration_sx))
                    {
                        TrackingCommons.remote_algo_activated = false;
                    }
                    return;

                // Each stop command sends fixed values with one or two target arguments taken from
                // the message, and any other element count is ignored. For example, "stopForce:x"
                // has two elements and uses the one-target call.
                case "stopTemperature":
                    if (msgElts.Length == 3)
                        ActuationCommons.setTemperature("255", msgElts[1], msgElts[2]);
                    else if (msgElts.Length == 2)
                        ActuationCommons.setTemperature("255", msgElts[1]);
                    else
                        return;
                    return;

                case "stopForce":
                    if (msgElts.Length == 3)
                        ActuationCommons.setForce("0.0", "0.0", "0.0", msgElts[1], msgElts[2]);
                    else if (msgElts.Length == 2)
                        ActuationCommons.setForce("0.0", "0.0", "0.0", msgElts[1]);
                    else
                        return;
                    return;

                case "stopTexture":
                    if (msgElts.Length == 3)
                        ActuationCommons.setTexture("255", "0.5", "0.0", "0.5", "100", msgElts[1], msgElts[2]);
                    else if (msgElts.Length == 2)
                        ActuationCommons.setTexture("255", "0.5", "0.0", "0.5", "100", msgElts[1]);
                    else
                        return;
                    return;
                case "ResetCalibration":
                    TrackingCommons.ResetTrackingAlgorithm();
                    return;
                // Recognised and consumed so it never reaches the deserializer, but it changes
                // nothing.
                case "reset":
                    return;
                case "StartFromClient":
                    StartFromClientReceived();
                    return;
                case "StopFromClient":
                    StopFromClientReceived();
                    return;
            }

            // Text that matched none of the heads above is deserialized; results of types not
            // tested below are ignored.
            var parsedMessage = MessageFactory.Deserialize(msg);
            // Turning raw data on starts tracking if it is not already active. It also sets both
            // start-calibration flags, so a following StartCalibration does not restart it.
            if (parsedMessage is RawDataOnMessage)
            {
                rawData2Client = true;
                if (!TrackingCommons.remote_algo_activated)
                {
                    TrackingCommons.StopReceivingStartCalibration_dx = true;
                    TrackingCommons.StopReceivingStartCalibration_sx = true;
                    StartTracking();
                }
            }
            else if (parsedMessage is RawDataOffMessage)
            {
                rawData2Client = false;
                if (Status._statusDevices.GetNumberDeviceConnected() < 1)
                    return;
            }
            else if (parsedMessage is GetMiddlewareStatusMessage)
            {
                QUATELIN.Status.NotifyMiddlewareStatusToClient(true);
            }  
            else if (parsedMessage is GetDevicesStatusMessage)
            {
                QUATELIN.Status.NotifyDevicesStatusToClient(true);
            }
        }

        /// <summary>
        /// Resets timers, finger tracking and mapping for both hands, then turns remote tracking on
        /// and clears the calibration-result flags. When tracking was off, the flag is set last, so
        /// ManageTrackingMessage forwards packs only once both hands are initialized.
        /// </summary>
        public static void StartTracking()
        {
            Tracking.trackingTimer2zero_Right(); //Right
            Tracking.trackingTimer2zero_Left(); //Left

            Tracking.initializeFingerTracking_Right();
            Tracking.initializeFingerTracking_Left();

            Tracking.initializeMapping_Right();
            Tracking.initializeMapping_Left();

            Debug.Log("Start Calibration!");
            TrackingCommons.remote_algo_activated = true;
            TrackingCommons.sendCalibrationResult_dx = false;
            TrackingCommons.sendCalibrationResult_sx = false;
        }

        /// <summary>
        /// Applies a connect or disconnect report for device index 0 or 1. The matching TouchDIVER
        /// gets the reported state, hand side and ID. A disconnect releases it, while a connect
        /// marks it CONNECTING, tells status subscribers and restarts the timeout. Any other index
        /// only refreshes the aggregate status.
        /// </summary>
        public void DeviceInfoReady(DeviceInfoEventArgs deviceInfo)
        {
            bool connected = deviceInfo.Connected;
            int deviceID = deviceInfo.DeviceID;
            int handSide = deviceInfo.HandSide;

            if (deviceID == 0)
            {
                ActuationCommons.firstTouchDIVER.isConnected = connected;
                ActuationCommons.firstTouchDIVER.handSide = (HAND_SIDE)handSide;
                ActuationCommons.firstTouchDIVER.DeviceID = (DeviceID)deviceID;

                if (!connected)
                    ActuationCommons.firstTouchDIVER.Release();
                else
                {
                    ActuationCommons.firstTouchDIVER.CurrentStatus = CURRENT_STATUS.CONNECTING;
                    DeviceStatusInfoFromMiddleware deviceInfoStatusConnecting = new DeviceStatusInfoFromMiddleware(QUATELIN.DeviceID.First, CURRENT_STATUS.CONNECTING);
                    QUATELIN.Status.RaiseStatusEvent(deviceInfoStatusConnecting);
                    // Calling Stop before Start restarts the full 5 second countdown, so each new
                    // connect attempt gets its own window even if the timer was already running.
                    TimeoutOnConnection.Stop();
                    TimeoutOnConnection.Start();
                }
            }
            else if (deviceID == 1)
            {
                ActuationCommons.secondTouchDIVER.isConnected = connected;
                ActuationCommons.secondTouchDIVER.handSide = (HAND_SIDE)handSide;
                ActuationCommons.secondTouchDIVER.DeviceID = (DeviceID)deviceID;

                if (!connected)
                    ActuationCommons.secondTouchDIVER.Release();
                else
                {
                    ActuationCommons.secondTouchDIVER.CurrentStatus = CURRENT_STATUS.CONNECTING;
                    DeviceStatusInfoFromMiddleware deviceInfoStatusConnecting = new DeviceStatusInfoFromMiddleware(QUATELIN.DeviceID.Second, CURRENT_STATUS.CONNECTING);
                    QUATELIN.Status.RaiseStatusEvent(deviceInfoStatusConnecting);
                    TimeoutOnConnection.Stop();
                    TimeoutOnConnection.Start();
                }
            }

            QUATELIN.Status._statusDevices.UpdateStatusDevices(ActuationCommons.firstTouchDIVER, ActuationCommons.secondTouchDIVER);
            // With no device left connected the overall state drops to IDLE. The notification is
            // not forced, so the client only hears of it when the status actually changed.
            if (GetNrConnectedDevices(ActuationCommons.firstTouchDIVER, ActuationCommons.secondTouchDIVER) < 1)
            {
                QUATELIN.Status._statusDevices.status = STATUS.IDLE;
            }
            QUATELIN.Status.NotifyStatus(false);
        }

        /// <summary>
        /// Counts the connected devices, giving a value from 0 to 2; both arguments must be
        /// non-null.
        /// </summary>
        public int GetNrConnectedDevices(TouchDIVER firstTouchDIVER, TouchDIVER secondTouchDIVER)
        {
            int nrConnected = 0;

            nrConnected = firstTouchDIVER.isConnected ? nrConnected + 1 : nrConnected;
            nrConnected = secondTouchDIVER.isConnected ? nrConnected + 1 : nrConnected;

            return nrConnected;
        }

        /// <summary>
        /// Immutable report of a device's connection state, index and hand side as plain ints;
        /// DeviceInfoReady casts the hand side to HAND_SIDE.
        /// </summary>
        public class DeviceInfoEventArgs : EventArgs
        {
            public bool Connected { get; private set; }
            public int DeviceID { get; private set; }
            public int HandSide { get; private set; }

            public DeviceInfoEventArgs(bool connected, int deviceID, int handSide)
            {
                Connected = connected;
                DeviceID = deviceID;
                HandSide = handSide;
            }
        }

        /// <summary>
        /// Payload of Status.deviceCurrentStatusReady, pairing a device with its CONNECTING,
        /// CONNECTED or DISCONNECTED state.
        /// </summary>
        public class DeviceStatusInfoFromMiddleware
        {
            public DeviceID DeviceID
            {
                get;
                set;
            }

            public CURRENT_STATUS CurrentStatus
            {
                get;
                set;
            }

            public DeviceStatusInfoFromMiddleware(DeviceID deviceID, CURRENT_STATUS currentStatus)
            {
                DeviceID = deviceID;
                CurrentStatus = currentStatus;
            }
        }

        /// <summary>
        /// Fires 5 seconds after the last connect attempt, and each device still CONNECTING by then
        /// is disconnected and reported as DISCONNECTED. No synchronizing object is set, so
        /// System.Timers.Timer runs this on a thread-pool thread.
        /// </summary>
        private void TimeoutOnConnection_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (ActuationCommons.firstTouchDIVER.CurrentStatus == CURRENT_STATUS.CONNECTING)
            {
                Communication.DeviceStatusInfoFromMiddleware deviceInfoStatusError = new Communication.DeviceStatusInfoFromMiddleware(DeviceID.First, CURRENT_STATUS.DISCONNECTED);
                QUATELIN.Status.DisconnectDevice(0);
                QUATELIN.Status.RaiseStatusEvent(deviceInfoStatusError);
            }
            if (ActuationCommons.secondTouchDIVER.CurrentStatus == CURRENT_STATUS.CONNECTING)
            {
                Communication.DeviceStatusInfoFromMiddleware deviceInfoStatusError = new Communication.DeviceStatusInfoFromMiddleware(DeviceID.Second, CURRENT_STATUS.DISCONNECTED);
                QUATELIN.Status.DisconnectDevice(1);
                QUATELIN.Status.RaiseStatusEvent(deviceInfoStatusError);
            }
            // Stopping here gives one check per connect attempt. DeviceInfoReady starts the timer
            // again for the next attempt, and ManageEnableRunningResponse stops it early once no
            // device is still connecting.
            TimeoutOnConnection.Stop();
            Debug.Log("Timeout ELAPSED");
        }
    }
}
