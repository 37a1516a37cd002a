using QUATELIN;

namespace QuatelinSDK
{
    /// <summary>
    /// Built once when the type is first used. The packs below are shared arrays, so callers must
    /// not modify them.
    /// </summary>
    public static class QuatelinSdkConstants
    {
        /// <summary>
        /// Must stay declared above the packs. Static initializers run in textual order, and moving
        /// this below would leave it null when the packs are built.
        /// </summary>
        private static readonly QuatelinSdkProtocol quatelinSdkProtocol = new QuatelinSdkProtocol();

        // enable / disable running packs, with the arguments Sender passes
        public static readonly byte[] ENABLING_RUNNING_ON = quatelinSdkProtocol.RequestEnableRunning(true, false, TRACK_DATA_SELECTION.IMUTemperature, TRACKING_ALGO_MODE.REMOTE, HAND_SIDE.RIGHT, HAND_SIDE.LEFT);
        public static readonly byte[] ENABLING_RUNNING_OFF = quatelinSdkProtocol.RequestEnableRunning(false, false, TRACK_DATA_SELECTION.IMUTemperature, TRACKING_ALGO_MODE.REMOTE, HAND_SIDE.RIGHT, HAND_SIDE.LEFT);

        // lowest compatible firmware, "major.minor"
        public const string firmwareVersionNeeded = "2.0";

        public static class Calibration
        {
            // CALIBRATION_STATUS of the tracking algorithm once calibration is done
            public const int STATE_RUN = 2;
        }
    }
}
