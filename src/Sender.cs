using System;
using UnityEngine;
using QuatelinSDK;


namespace QUATELIN
{
    public class Sender
    {
        private readonly QuatelinSdkProtocol quatelinSdkProtocol = new QuatelinSdkProtocol();

        public void EnableRunOn(Int32 ID)
        {
            try
            {
                byte[] updateMode = quatelinSdkProtocol.RequestEnableRunning(true, false, TRACK_DATA_SELECTION.IMUTemperature, TRACKING_ALGO_MODE.REMOTE, HAND_SIDE.RIGHT, HAND_SIDE.LEFT);
                
                Communication._quatelinCommunication.SendPackToSDK(QuatelinSdkConstants.ENABLING_RUNNING_ON, ID);
                QuatelinLogger.Log(LogLevel.DEBUG, PackTag.REQ, Utils.logHexPack(QuatelinSdkConstants.ENABLING_RUNNING_ON), (DeviceID)ID, PackDescription.EnableRunning);

                Status.PendingEnableRunningON = true;
            }
            catch (Exception e)
            {
                Debug.Log(e.Message);
            }
        }
        public void EnableRunOff(Int32 ID)
        {
            try
            {
                // send the enable / disable running command
                byte[] updateMode = quatelinSdkProtocol.RequestEnableRunning(false, false, TRACK_DATA_SELECTION.IMUTemperature, TRACKING_ALGO_MODE.REMOTE, HAND_SIDE.RIGHT, HAND_SIDE.LEFT);
                
                Communication._quatelinCommunication.SendPackToSDK(QuatelinSdkConstants.ENABLING_RUNNING_OFF, ID);
                QuatelinLogger.Log(LogLevel.DEBUG, PackTag.REQ, Utils.logHexPack(QuatelinSdkConstants.ENABLING_RUNNING_OFF), (DeviceID)ID, PackDescription.EnableRunning);
            }
            catch (Exception e)
            {
                Debug.Log(e.Message);
            }
        }
        private void AbortStartSession(STATUS_CODE code)
        {
            Debug.Log("Need to stop the device");
            try
            {
            }
            catch (Exception e)
            {
                Debug.Log("Error while aborting session, " + e.Message);
            }

            if (code == STATUS_CODE.REQUEST_INVALID_STATE)
                Status.SetStatusCode(StatusCode.RUNNING_DEVICE_CHARGING);
            else
                Status.SetStatusCode(StatusCode.START_GENERIC_ERROR);
            Status._statusDevices.status = STATUS.IDLE;
            Status.NotifyStatus();
        }
    }
}
