/*
 * Sends enable-running on and off packs through the shared Communication instance and logs each
 * one as a hex dump; exceptions are written to the Unity log instead of being rethrown.
 */
using System;
using UnityEngine;
using QuatelinSDK;


namespace QUATELIN
{
    public class Sender
    {
        public void EnableRunOn(Int32 ID)
        {
            try
            {
                Communication._quatelinCommunication.SendPackToSDK(QuatelinSdkConstants.ENABLING_RUNNING_ON, ID);
                QuatelinLogger.Log(LogLevel.DEBUG, PackTag.REQ, Utils.logHexPack(QuatelinSdkConstants.ENABLING_RUNNING_ON), (DeviceID)ID, PackDescription.EnableRunning);

                // Set after sending, so Status.ManageEnableRunningResponse treats the next
                // enable-running reply as the answer to this request.
                Status.PendingEnableRunningON = true;
            }
            catch (Exception e)
            {
                Debug.Log(e.Message);
            }
        }
        /// <summary>
        /// Does not set the pending flag, so the reply to this pack takes the SetRightState path in
        /// ManageEnableRunningResponse.
        /// </summary>
        public void EnableRunOff(Int32 ID)
        {
            try
            {
                // send the enable / disable running command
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

            // REQUEST_INVALID_STATE maps to the charging status code and every other code to the
            // generic start error; the state then returns to IDLE and the client is notified.
            if (code == STATUS_CODE.REQUEST_INVALID_STATE)
                Status.SetStatusCode(StatusCode.RUNNING_DEVICE_CHARGING);
            else
                Status.SetStatusCode(StatusCode.START_GENERIC_ERROR);
            Status._statusDevices.status = STATUS.IDLE;
            Status.NotifyStatus();
        }
    }
}
