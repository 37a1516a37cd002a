/*
 * Declares the internal contract for a haptic middleware client: queries for whether the
 * middleware runs, which hands are connected and their battery level, and commands that set or
 * stop force, temperature and texture for a hand and actuation point.
 */
using Newtonsoft.Json.Linq;
using static QUATELIN.QuatelinSdkProtocol;
using Newtonsoft.Json;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member, here we don't want the comments to be shown
namespace QUATELIN
{
    /// <summary>
    /// Wrapper class for Android service implementation 
    /// </summary>
    internal interface QuatelinSdkClientInterface
    {
        #region Middleware Interface

        bool IsMiddlewareRunning();
        bool IsLeftConnected();
        bool IsRightConnected();
        bool IsConnected(HAND_SIDE handSide);

        bool[] GetAvailableDevicesForHand(HAND_SIDE handSide);

        float GetBattery(HAND_SIDE handSide);

        /// <summary>
        /// Force is passed as an array while temperature is a single float; texture commands take
        /// an integer id, optionally with a velocity array.
        /// </summary>
        void SetForce(float[] force, HAND_SIDE handSide, ACTUATION_POINT actuationPoint);

        void SetTemperature(float temperature, HAND_SIDE handSide, ACTUATION_POINT actuationPoint);

        void SetTextureId(int textureId, HAND_SIDE handSide, ACTUATION_POINT actuationPoint);

        void SetTextureIdWithVelocity(int textureId, float[] velocity, HAND_SIDE handSide, ACTUATION_POINT actuationPoint);


        void SetAll(float[] force, float temperature, int textureId, float[] velocity, HAND_SIDE handSide, ACTUATION_POINT actuationPoint);
        void SetAll(float[] force, float temperature, int textureId, HAND_SIDE handSide, ACTUATION_POINT actuationPoint);

        /// <summary>
        /// Stop and reset come in narrowing overloads: one actuation point, a whole hand, and for
        /// ResetAll also no arguments at all.
        /// </summary>
        void StopForce(HAND_SIDE handSide, ACTUATION_POINT actuationPoint);
        void StopForce(HAND_SIDE handSide);

        void StopTemperature(HAND_SIDE handSide, ACTUATION_POINT actuationPoint);
        void StopTemperature(HAND_SIDE handSide);

        void StopTexture(HAND_SIDE handSide, ACTUATION_POINT actuationPoint);
        void StopTexture(HAND_SIDE handSide);

        void ResetAll(HAND_SIDE handSide, ACTUATION_POINT actuationPoint);
        void ResetAll(HAND_SIDE handSide);
        void ResetAll();
        #endregion
    }
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
