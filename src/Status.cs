/*
 * Keeps the shared status of the two devices in static fields and drives each device's connect
 * handshake one reply at a time. After a connect confirmation the firmware version is requested.
 * Compatible firmware leads to an IMU sample rate query and, if needed, a set-and-recheck loop,
 * while incompatible firmware skips straight to a device status request. The status reply is
 * checked for battery, thimble and charger errors before enable-running is sent, and that reply
 * moves the state to RUNNING. NotifyStatus pushes changes to the client and skips messages equal
 * to the last one unless forced.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using UnityEngine;
using static QUATELIN.Messages;
using QuatelinSDK;

namespace QUATELIN {
  public class Status {
    /// <summary>
    /// Used by ManageStatusMessage to send enable-running after the status checks.
    /// </summary>
    private Sender sender = new Sender();

    /// <summary>
    /// Aggregate status of both devices. UpdateStatusDevices rebuilds it from the two TouchDIVER
    /// objects, and every notification reads it.
    /// </summary>
    public static StatusDevices _statusDevices = new StatusDevices();
    /// <summary>
    /// The last messages built by the notifiers; the next call compares against them to skip
    /// unchanged sends.
    /// </summary>
    static MiddlewareStatusMessage _lastMiddlewareStatus = new MiddlewareStatusMessage();
    static DevicesStatusMessage _lastDevicesStatus = new DevicesStatusMessage();
    static StatusDevices _oldStatus = new StatusDevices();

    public static QuatelinSdkProtocol quatelinSdkProtocol = new QuatelinSdkProtocol();
    /// <summary>
    /// Holds the description of the last propagated error set through SetStatusCode.
    /// </summary>
    public static string errorMessage = "";
    /// <summary>
    /// Set by Sender.EnableRunOn and cleared once the enable-running reply has been handled.
    /// </summary>
    public static bool PendingEnableRunningON = false;

        /// <summary>
        /// Receives per-device CONNECTING, CONNECTED and DISCONNECTED reports from
        /// RaiseStatusEvent.
        /// </summary>
        public static event Action<Communication.DeviceStatusInfoFromMiddleware> deviceCurrentStatusReady;

        //Sending to client device info
    public static void NotifyStatus(bool force = false) {
      // Sends the middleware status first and then the devices status, each subject to its own
      // change check.
      NotifyMiddlewareStatusToClient(force);
      NotifyDevicesStatusToClient(force);
    }

    /// <summary>
    /// Builds a status message from _statusDevices. It is sent framed through
    /// Communication.SendMessageToSDK when forced or when it differs from the last one, as compared
    /// with Equals.
    /// </summary>
    public static void NotifyMiddlewareStatusToClient(bool force = false) {
      if (Communication._quatelinCommunication == null) return;
      MiddlewareStatusMessage message = MiddlewareStatusMessage.FromStatusDevices(_statusDevices);
      if (message == null) return;
      if (force || !message.Equals(_lastMiddlewareStatus)) {
        QuatelinLogger.Log(
          logLevel: LogLevel.VERBOSE,
          packTag: PackTag.TO_CLIENT,
          content: JsonConvert.SerializeObject(message)
        );
        Communication._quatelinCommunication.SendMessageToSDK(message);
      }
      // Updated whether or not the message was sent, so the next comparison is against the latest
      // state.
      _lastMiddlewareStatus = message;
    }

    /// <summary>
    /// Applies the same change check as the middleware status, here to the per-device status
    /// message.
    /// </summary>
    public static void NotifyDevicesStatusToClient(bool force = false) {
      if (Communication._quatelinCommunication == null) return;
      DevicesStatusMessage message = DevicesStatusMessage.FromStatus(_statusDevices);
      if (message == null) return;
      if (force || !message.Equals(_lastDevicesStatus))
      {
        QuatelinLogger.Log(
          logLevel: LogLevel.VERBOSE,
          packTag: PackTag.TO_CLIENT,
          content: JsonConvert.SerializeObject(message)
        );
        Communication._quatelinCommunication.SendMessageToSDK(message);
      }
      _lastDevicesStatus = message;
    }

    /// <summary>
    /// Handles a device status reply by copying 10 bytes from index 3 into a DeviceStatusResponse;
    /// the segment throws if the pack is shorter than 13 bytes. It then updates the matching
    /// TouchDIVER and the aggregate, runs the error checks, notifies, and sends enable-running for
    /// that device.
    /// </summary>
    public void ManageStatusMessage(byte[] dataPack, int deviceID) {
      DeviceStatusResponse deviceStatusResponse = new DeviceStatusResponse(new ArraySegment<byte>(dataPack, 3, 10).ToArray());
      // Index 0 selects the first device and any other index the second.
      TouchDIVER device = (deviceID == 0) ? ActuationCommons.firstTouchDIVER : ActuationCommons.secondTouchDIVER;
      device.UpdateStatusController(deviceStatusResponse, true);

      if (deviceID == 0) {
        _statusDevices.UpdateStatusDevices(device, ActuationCommons.secondTouchDIVER);
      } else {
        _statusDevices.UpdateStatusDevices(ActuationCommons.firstTouchDIVER, device);
      }

      // The checks read the aggregate just rebuilt, so they see the values from this reply.
      CheckForErrorsOnStatus(_statusDevices, deviceID);

      NotifyStatus();

      // Sent after the checks and the notification; Sender.EnableRunOn sets the pending flag that
      // ManageEnableRunningResponse waits for.
      sender.EnableRunOn(deviceID);
    }

    /// <summary>
    /// Runs four checks on the given device in order: battery, thimble presence, wrong thimbles and
    /// charger. Each failure logs an error, sets its status code and disconnects the device. When
    /// several failures propagate, the later code replaces the earlier one. The aggregate is
    /// rebuilt at the end.
    /// </summary>
    private void CheckForErrorsOnStatus(StatusDevices statusDevices, int deviceID)
    {
        // Check if there is any error on the status
        if (statusDevices == null)
            return;

        // check low battery
        if (!AreBatteryLevelsAboveMinimum(deviceID))
        {
            QuatelinLogger.Log(
                logLevel: LogLevel.ERROR,
                packTag: PackTag.RES,
                content: StatusCode.BATTERY_TOO_LOW.ToString(),
                deviceID: (DeviceID)deviceID);
            SetStatusCode(StatusCode.BATTERY_TOO_LOW);
            DisconnectDevice(deviceID);
        }

        // check thimbles
        if (!AtLeastOneThimbleConnected(deviceID))
        {
            QuatelinLogger.Log(
                logLevel: LogLevel.ERROR,
                packTag: PackTag.RES,
                content: StatusCode.CONNECT_THIMBLE.ToString(),
                deviceID: (DeviceID)deviceID);
            SetStatusCode(StatusCode.CONNECT_THIMBLE);
            DisconnectDevice(deviceID);
        }
        if (!AllThimblesOk(deviceID))
        {
            QuatelinLogger.Log(
                logLevel: LogLevel.ERROR,
                packTag: PackTag.RES,
                content: StatusCode.WRONG_THIMBLES.ToString(),
                deviceID: (DeviceID)deviceID);
            SetStatusCode(StatusCode.WRONG_THIMBLES);
            DisconnectDevice(deviceID);
        }

        // check charging
        StatusDevices.Device device = deviceID == 0 ? statusDevices.firstDevice : _statusDevices.secondDevice;
        if (device.isChargerDetected)
        {
            QuatelinLogger.Log(
                logLevel: LogLevel.ERROR,
                packTag: PackTag.RES,
                content: StatusCode.RUNNING_DEVICE_CHARGING.ToString(),
                deviceID: (DeviceID)deviceID);
            DisconnectDevice(deviceID);
            SetStatusCode(StatusCode.RUNNING_DEVICE_CHARGING);
        }

        _statusDevices.UpdateStatusDevices(ActuationCommons.firstTouchDIVER, ActuationCommons.secondTouchDIVER);
    }

    /// <summary>
    /// Requests the firmware revision parameter from the device; the reply comes back through
    /// ManageDeviceFirmwareResponse.
    /// </summary>
    void GetFirmwareVersion(int deviceId) {
      byte[] bytesToSendOnDevice = quatelinSdkProtocol.RequestConfigParams(ConfigParam.FW_REVISION);

      Communication._quatelinCommunication.SendPackToSDK(bytesToSendOnDevice, deviceId);
      QuatelinLogger.Log(
        logLevel: LogLevel.DEBUG,
        packTag: PackTag.REQ,
        content: Utils.logHexPack(bytesToSendOnDevice),
        deviceID: (DeviceID)deviceId,
        packDescription: PackDescription.GetConfigParam_FV);
    }

    public void ManageDeviceFirmwareResponse(byte[] dataPack, int deviceID) {
      // Six bytes from index 5 form three major.minor pairs. For example, bytes 1,4,1,4,1,4 give
      // "1.4" for the master and both slaves.
      byte[] fv = new ArraySegment<byte>(dataPack, 5, 6).ToArray();
      TDFwVersion tdFwVersion = new TDFwVersion {
        Master = string.Format("{0}.{1}", fv[0], fv[1]),
        Slave1 = string.Format("{0}.{1}", fv[2], fv[3]),
        Slave2 = string.Format("{0}.{1}", fv[4], fv[5])
      };

      // Firmware counts as compatible only when all three parts report the same version and that
      // version, compared as System.Version, is not lower than firmwareVersionNeeded.
      if (tdFwVersion.Master.Equals(tdFwVersion.Slave1) & tdFwVersion.Master.Equals(tdFwVersion.Slave2)) {
        if (new Version(tdFwVersion.Master) < new Version(QuatelinSdkConstants.firmwareVersionNeeded)) {
          QuatelinLogger.Log(
            logLevel: LogLevel.ERROR,
            packTag: PackTag.RES,
            content: StatusCode.FIRMWARE_COMPATIBILITY.ToString(),
            deviceID: (DeviceID)deviceID);
          SetStatusCode(StatusCode.FIRMWARE_COMPATIBILITY);
          // Incompatible firmware still records the version, but passing false skips the IMU step.
          UpdateFirmwareVersionOnDevice(deviceID, tdFwVersion, false);
        }
        else
        {
          SetStatusCode(StatusCode.OK);
          UpdateFirmwareVersionOnDevice(deviceID, tdFwVersion, true);
        }
      } else {
        // master and slaves on different firmware
        QuatelinLogger.Log(LogLevel.ERROR, PackTag.RES, StatusCode.FIRMWARE_COMPATIBILITY.ToString(), (DeviceID)deviceID, PackDescription.None);
        SetStatusCode(StatusCode.FIRMWARE_COMPATIBILITY);
        UpdateFirmwareVersionOnDevice(deviceID, tdFwVersion, false);
      }
    }

    /// <summary>
    /// Stores the master version as "Firmware: x.y" on device 0, or on the second device for any
    /// other index, and notifies the client. It then requests the IMU sample rate when asked to,
    /// and the device status otherwise.
    /// </summary>
    public void UpdateFirmwareVersionOnDevice(int deviceID, TDFwVersion tdFwVersion, bool askImuSampleRate) {
      // Save firmware version
      if (deviceID == 0) {
        QuatelinLogger.Log(
          logLevel: LogLevel.DEBUG,
          packTag: PackTag.RES,
          content: tdFwVersion.Master,
          deviceID: (DeviceID)deviceID);
        ActuationCommons.firstTouchDIVER.FirmwareVersion = "Firmware: " + tdFwVersion.Master;
      }
      else
      {
        QuatelinLogger.Log(
          logLevel: LogLevel.DEBUG,
          packTag: PackTag.RES,
          content: tdFwVersion.Master,
          deviceID: (DeviceID)deviceID);
        ActuationCommons.secondTouchDIVER.FirmwareVersion = "Firmware: " + tdFwVersion.Master;
      }
      _statusDevices.UpdateStatusDevices(ActuationCommons.firstTouchDIVER, ActuationCommons.secondTouchDIVER);
      NotifyStatus();

      if (!askImuSampleRate)
        GetDeviceStatus(deviceID);
      else {
        GetImuSampleRate(deviceID);
      }
    }

    public void GetImuSampleRate(int deviceId) {
      byte[] bytesToSendOnDevice = quatelinSdkProtocol.RequestConfigParams(ConfigParam.IMU_SAMPLE_RATE);

      Communication._quatelinCommunication.SendPackToSDK(bytesToSendOnDevice, deviceId);
      QuatelinLogger.Log(
        logLevel: LogLevel.DEBUG,
        packTag: PackTag.REQ,
        content: Utils.logHexPack(bytesToSendOnDevice),
        deviceID: (DeviceID)deviceId,
        packDescription: PackDescription.ImuSampleRateSelection);
    }

    /// <summary>
    /// Reads three rate bytes from index 5 for the master and both slaves. The handshake moves on
    /// to the device status request only when all three equal the standalone rate. Otherwise the
    /// rate is set, and the reply to that set comes back through ManageSetImuSampleRateResponse.
    /// </summary>
    public void ManageGetImuSampleRateResponse(byte[] dataPack, int deviceID) {
      byte[] imuSampleRate = new ArraySegment<byte>(dataPack, 5, 3).ToArray();
      TDImuSampleRate tdImuSampleRate = new TDImuSampleRate
      {
        Master = imuSampleRate[0],
        Slave1 = imuSampleRate[1],
        Slave2 = imuSampleRate[2]
      };

      if (tdImuSampleRate.Master.Equals(tdImuSampleRate.Slave1) && tdImuSampleRate.Master.Equals(tdImuSampleRate.Slave2)) {
        if (tdImuSampleRate.Master == (int)TrackingCommons._imuSampleRate_Standalone)
        {
          QuatelinLogger.Log(
            logLevel: LogLevel.DEBUG,
            packTag: PackTag.RES,
            content: "Imu Sample Rate for all sensors: " + tdImuSampleRate.Master.ToString(),
            deviceID: (DeviceID)deviceID);
        }
        else {
          QuatelinLogger.Log(
            logLevel: LogLevel.DEBUG,
            packTag: PackTag.RES,
            content: "Imu Sample Rate for all sensors: " + tdImuSampleRate.Master.ToString(),
            deviceID: (DeviceID)deviceID);
          SetImuSampleRate(deviceID);
          return;     // will getDeviceStatus after setImuSampleRate
        }
      } else {
        // Rates that differ, such as 2, 2 and 3, are logged one by one before the rate is set.
        QuatelinLogger.Log(
          logLevel: LogLevel.DEBUG,
          packTag: PackTag.RES,
          content: "Imu Sample Master: " + tdImuSampleRate.Master.ToString(),
          deviceID: (DeviceID)deviceID
        );
        QuatelinLogger.Log(
          logLevel: LogLevel.DEBUG,
          packTag: PackTag.RES,
          content: "Imu Sample Slave1: " + tdImuSampleRate.Slave1.ToString(),
          deviceID: (DeviceID)deviceID);
        QuatelinLogger.Log(
          logLevel: LogLevel.DEBUG,
          packTag: PackTag.RES,
          content: "Imu Sample Slave2: " + tdImuSampleRate.Slave2.ToString(), 
          deviceID: (DeviceID)deviceID);
        SetImuSampleRate(deviceID);
        return;       // will getDeviceStatus after setImuSampleRate
      }
      // Reached only when all three rates already match the standalone rate.
      GetDeviceStatus(deviceID);
    }

    /// <summary>
    /// Builds a set-parameter pack carrying TrackingCommons._imuSampleRate_Standalone and sends it
    /// to the device.
    /// </summary>
    public void SetImuSampleRate(int deviceID) {
      byte[] bytesToSendOnDevice = quatelinSdkProtocol.RequestSetParam(ConfigParam.IMU_SAMPLE_RATE, quatelinSdkProtocol.SetImuSampleRatePack(TrackingCommons._imuSampleRate_Standalone));

      Communication._quatelinCommunication.SendPackToSDK(bytesToSendOnDevice, deviceID);
      QuatelinLogger.Log(
        logLevel: LogLevel.DEBUG,
        packTag: PackTag.REQ,
        content: Utils.logHexPack(bytesToSendOnDevice),
        deviceID: (DeviceID)deviceID,
        packDescription: PackDescription.ImuSampleRateSelection);
    }

    /// <summary>
    /// On success the rate is queried again, so get and set alternate until all three rates match
    /// the standalone rate or a set fails.
    /// </summary>
    public void ManageSetImuSampleRateResponse(byte[] dataPack, int deviceID) {
      QuateLinSDKResponse response = quatelinSdkProtocol.ProcessResponseDataProtocol(dataPack, (byte)RequestPackIdDevice.SET_PARAM_VALUE);

      if (response.InternalError) {
        QuatelinLogger.Log(
          logLevel: LogLevel.ERROR,
          packTag: PackTag.RES,
          content: "Error while setting IMU Sample Rate! DEVICE DISCONNECTED",
          deviceID: (DeviceID)deviceID);
        DisconnectDevice(deviceID);
        // Written directly rather than through SetStatusCode, so StatusDesc and errorMessage keep
        // their earlier values.
        _statusDevices.StatusCode = StatusCode.SET_IMU_SAMPLE_RATE_ERROR;
        NotifyStatus();
        SetRightState();
      }
      else
        GetImuSampleRate(deviceID);
    }

    /// <summary>
    /// Handles a connect confirmation. The state falls back to IDLE unless it is already RUNNING.
    /// When the first device is connected, a second device gets the hand opposite the first. The
    /// firmware request then starts the handshake for this device.
    /// </summary>
    public void ManageConnectConfirm(byte[] dataPack, int deviceID) {

      if (!(_statusDevices.status == STATUS.RUNNING)) {
        _statusDevices.status = STATUS.IDLE;
      }


      // Only index 1 is updated here; for index 0 the TouchDIVER keeps its current state.
      if (deviceID == 1) {
        ActuationCommons.secondTouchDIVER.isConnected = true;
        if (ActuationCommons.firstTouchDIVER.isConnected) {
          if (ActuationCommons.firstTouchDIVER.handSide == HAND_SIDE.RIGHT) {
            ActuationCommons.secondTouchDIVER.handSide = HAND_SIDE.LEFT;
            ActuationCommons.secondTouchDIVER.DeviceID = DeviceID.Second;
          } else {
            ActuationCommons.secondTouchDIVER.handSide = HAND_SIDE.RIGHT;
            ActuationCommons.secondTouchDIVER.DeviceID = DeviceID.Second;
          }
        }
      }
      _statusDevices.UpdateStatusDevices(ActuationCommons.firstTouchDIVER, ActuationCommons.secondTouchDIVER);
      NotifyStatus();

      GetFirmwareVersion(deviceID);
    }

    /// <summary>
    /// Requests a device status report; the reply goes to ManageStatusMessage.
    /// </summary>
    void GetDeviceStatus(int deviceId) {
      byte[] bytesToSendOnDevice = quatelinSdkProtocol.RequestGetDeviceStatus();

      Communication._quatelinCommunication.SendPackToSDK(bytesToSendOnDevice, deviceId);
      QuatelinLogger.Log(
        logLevel: LogLevel.DEBUG,
        packTag: PackTag.REQ,
        content: Utils.logHexPack(bytesToSendOnDevice),
        deviceID: (DeviceID)deviceId,
        packDescription: PackDescription.GetDeviceStatus);
    }

    /// <summary>
    /// Handles an enable-running reply only when EnableRunOn requested one. Any error code
    /// disconnects the device. Success sets RUNNING, notifies, marks the device CONNECTED, and
    /// stops the timeout once no device is still connecting.
    /// </summary>
    public static void ManageEnableRunningResponse(byte[] dataPack, int deviceID) {
      if (PendingEnableRunningON)
      {
        // get response
        QuateLinSDKResponse response = quatelinSdkProtocol.ProcessResponseDataProtocol(dataPack, (byte)RequestPackIdDevice.ENABLE_RUNNING);

        STATUS_CODE new_code = response.StatusCode;


        if (response.InternalError)
          Debug.Log("EnableRunning" + response);
        // Example: InternalError with StatusCode NO_ERROR becomes INTERNAL_ERROR, so the reply
        // takes the disconnect path instead of the success path.
        if (response.InternalError && new_code == STATUS_CODE.NO_ERROR)
          new_code = STATUS_CODE.INTERNAL_ERROR;
        if (new_code != STATUS_CODE.NO_ERROR)
        {
          QuatelinLogger.Log(
            logLevel: LogLevel.ERROR,
            packTag: PackTag.RES,
            content: new_code.ToString(),
            deviceID: (DeviceID)deviceID
          );
          DisconnectDevice(deviceID);
        }
        else
        {
          if (_statusDevices.StatusCode == StatusCode.OK)
          {
            _statusDevices.StatusCode = StatusCode.OK;
          }



          _statusDevices.status = STATUS.RUNNING;

          _statusDevices.UpdateStatusDevices(ActuationCommons.firstTouchDIVER, ActuationCommons.secondTouchDIVER);
          NotifyStatus();

          Communication.DeviceStatusInfoFromMiddleware stat = new Communication.DeviceStatusInfoFromMiddleware((DeviceID)deviceID, CURRENT_STATUS.CONNECTED);
          RaiseStatusEvent(stat);

          if (deviceID == 0)
            ActuationCommons.firstTouchDIVER.CurrentStatus = CURRENT_STATUS.CONNECTED;
          else
            ActuationCommons.secondTouchDIVER.CurrentStatus = CURRENT_STATUS.CONNECTED;

          // Both devices share the connection timeout, so it keeps running while the other device
          // is still CONNECTING.
          if (ActuationCommons.firstTouchDIVER.CurrentStatus != CURRENT_STATUS.CONNECTING && ActuationCommons.secondTouchDIVER.CurrentStatus != CURRENT_STATUS.CONNECTING)
            Communication.TimeoutOnConnection.Stop();
        }
        // Cleared on both the error and the success path, so the next reply is handled only after
        // another EnableRunOn.
        PendingEnableRunningON = false;
      }
        else
      {
        // Replies that arrive without a pending request, such as the one to an enable-running off
        // pack, only resynchronize the overall state.
        SetRightState();
      }
    }

    /// <summary>
    /// Raises deviceCurrentStatusReady synchronously; with no subscriber nothing happens.
    /// </summary>
    public static void RaiseStatusEvent(Communication.DeviceStatusInfoFromMiddleware statusInfo)
    {
          deviceCurrentStatusReady?.Invoke(statusInfo);

    }

    /// <summary>
    /// Rebuilds the aggregate and sets IDLE when no device is connected and RUNNING otherwise, then
    /// notifies without forcing.
    /// </summary>
    private static void SetRightState() {
      _statusDevices.UpdateStatusDevices(ActuationCommons.firstTouchDIVER, ActuationCommons.secondTouchDIVER);
      if (Communication._quatelinCommunication.GetNrConnectedDevices(ActuationCommons.firstTouchDIVER, ActuationCommons.secondTouchDIVER) < 1) {
        _statusDevices.status = STATUS.IDLE;
      } else {
        _statusDevices.status = STATUS.RUNNING;
      }
      NotifyStatus();
    }

    /// <summary>
    /// Always resets the device's actuation; index 0 selects the first device and any other index
    /// the second. If the device is still connected, it also gets a null actuation packet, its
    /// actuation queue is cleared, enable-running off is sent and the overall state is
    /// resynchronized.
    /// </summary>
    public static void DisconnectDevice(int deviceID) {
      if (deviceID == 0) {
        ActuationCommons.firstTouchDIVER.ResetActuation();
        if (ActuationCommons.firstTouchDIVER.isConnected) {
          if (ActuationCommons.firstTouchDIVER.handSide == HAND_SIDE.RIGHT) {
            // For the first device, a right hand uses the First buffer and queue, and any other
            // side uses the Second. Clone gives the buffer its own copy, so later writes to it
            // leave nullActPacket unchanged.
            ActuationCommons.actBytesToSendFirst = (byte[])ActuationCommons.nullActPacket.Clone();
            ActuationCommons.SendBytesActToDevice(ActuationCommons.firstTouchDIVER.handSide.ToString());
            ActuationCommons.queueFirst.Clear();
          } else {
            ActuationCommons.actBytesToSendSecond = (byte[])ActuationCommons.nullActPacket.Clone();
            ActuationCommons.SendBytesActToDevice(ActuationCommons.firstTouchDIVER.handSide.ToString());
            ActuationCommons.queueSecond.Clear();
          }

          // send enable / disable running packet
          Communication._quatelinCommunication.SendPackToSDK(QuatelinSdkConstants.ENABLING_RUNNING_OFF, deviceID);
          QuatelinLogger.Log(
            logLevel: LogLevel.DEBUG,
            packTag: PackTag.REQ,
            content: Utils.logHexPack(QuatelinSdkConstants.ENABLING_RUNNING_OFF),
            deviceID: (DeviceID)deviceID,
            packDescription: PackDescription.EnableRunning);

          SetRightState();
        }
      } else {
        ActuationCommons.secondTouchDIVER.ResetActuation();
        if (ActuationCommons.secondTouchDIVER.isConnected) {
          // For the second device, a left hand uses the Second buffer and queue, and any other
          // side uses the First, matching the mapping used for the first device.
          if (ActuationCommons.secondTouchDIVER.handSide == HAND_SIDE.LEFT) {
            ActuationCommons.actBytesToSendSecond = (byte[])ActuationCommons.nullActPacket.Clone();
            ActuationCommons.SendBytesActToDevice(ActuationCommons.secondTouchDIVER.handSide.ToString());
            ActuationCommons.queueSecond.Clear();
          } else {
            ActuationCommons.actBytesToSendFirst = (byte[])ActuationCommons.nullActPacket.Clone();
            ActuationCommons.SendBytesActToDevice(ActuationCommons.secondTouchDIVER.handSide.ToString());
            ActuationCommons.queueFirst.Clear();
          }

          // send enable / disable running packet
          Communication._quatelinCommunication.SendPackToSDK(QuatelinSdkConstants.ENABLING_RUNNING_OFF, deviceID);
          QuatelinLogger.Log(
            logLevel: LogLevel.DEBUG,
            packTag: PackTag.REQ,
            content: Utils.logHexPack(QuatelinSdkConstants.ENABLING_RUNNING_OFF),
            deviceID: (DeviceID)deviceID,
            packDescription: PackDescription.EnableRunning);

          SetRightState();
        }
      }
    }

    /// <summary>
    /// Looks up the error attribute for the code and ignores codes without one. Non-OK codes are
    /// written to the Unity log. Only codes marked Propagate change errorMessage and the aggregate
    /// code and description.
    /// </summary>
    public static void SetStatusCode(StatusCode code) {
      QuateLinErrorAttribute details = code.ExtractErrorInformation();
      if (details == null) return;
      if (code != StatusCode.OK) Debug.Log("Error: " + details.Description);
      if (details.Propagate) {
        errorMessage = details.Description;
        _statusDevices.StatusCode = code;
        _statusDevices.StatusDesc = details.Description;
      }
    }

    /// <summary>
    /// Checks only the device named by deviceID, replacing the other device's level with 100.
    /// Example: device 0 connected at level 7 gives min(7, 100) = 7, which is below 10, so the
    /// result is false; at level 10 it passes. A disconnected device always passes.
    /// </summary>
    public static bool AreBatteryLevelsAboveMinimum(int deviceID) {
      int firstBatteryLevel = _statusDevices.firstDevice.batteryLevel;
      firstBatteryLevel  = _statusDevices.firstDevice.isConnected && deviceID == 0 ? firstBatteryLevel : 100;
      int secondBatteryLevel = _statusDevices.secondDevice.batteryLevel;
      secondBatteryLevel = _statusDevices.secondDevice.isConnected && deviceID == 1 ? secondBatteryLevel : 100;
      int batteryLevel = firstBatteryLevel < secondBatteryLevel ? firstBatteryLevel : secondBatteryLevel;
      return batteryLevel >= 10;
    }

    /// <summary>
    /// Returns false only when the selected device is connected and none of its master, slave 1 or
    /// slave 2 thimbles is connected; a disconnected device passes.
    /// </summary>
    public static bool AtLeastOneThimbleConnected(int deviceID)
    {
      bool noThimble = false;

      if (_statusDevices.firstDevice.isConnected && deviceID == 0)
      {
        if (!_statusDevices.firstDevice.isSlave1Connected &&
            !_statusDevices.firstDevice.isSlave2Connected &&
            !_statusDevices.firstDevice.isMasterConnected)
        {
          noThimble = true;
        }
      }

      if (_statusDevices.secondDevice.isConnected && deviceID == 1)
      {
        if (!_statusDevices.secondDevice.isSlave1Connected &&
            !_statusDevices.secondDevice.isSlave2Connected &&
            !_statusDevices.secondDevice.isMasterConnected)
        {
          noThimble = true;
        }
      }

      return !noThimble;
    }

    /// <summary>
    /// Returns false when the selected, connected device has any connected thimble flagged wrong. A
    /// wrong flag on an unconnected thimble is ignored, and a disconnected device passes.
    /// </summary>
    public static bool AllThimblesOk(int deviceID)
    {
      if (_statusDevices.firstDevice.isConnected && deviceID == 0)
      {
        if ( (_statusDevices.firstDevice.isMasterConnected && _statusDevices.firstDevice.isMasterThimbleWrong) ||
          (_statusDevices.firstDevice.isSlave1Connected && _statusDevices.firstDevice.isSlave1ThimbleWrong) ||
          (_statusDevices.firstDevice.isSlave2Connected && _statusDevices.firstDevice.isSlave2ThimbleWrong))
        {
          return false;
        }
      }

      if (_statusDevices.secondDevice.isConnected && deviceID == 1)
      {
        if ((_statusDevices.secondDevice.isMasterConnected && _statusDevices.secondDevice.isMasterThimbleWrong) ||
            (_statusDevices.secondDevice.isSlave1Connected && _statusDevices.secondDevice.isSlave1ThimbleWrong) ||
            (_statusDevices.secondDevice.isSlave2Connected && _statusDevices.secondDevice.isSlave2ThimbleWrong))
        {
          return false;
        }
      }

      return true;
    }
  }
}
