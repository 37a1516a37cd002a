/*
 * Turns each log call into a LogInformation object and raises the static LogInfoReady event with
 * it, synchronously on the calling thread; with no subscriber the call does nothing.
 */
using System;
using QuatelinSDK;

namespace QUATELIN
{
    public class QuatelinLogger
    {
        /// <summary>
        /// Immutable record of one log entry; the device and pack description default to Unknown
        /// and None.
        /// </summary>
        public class LogInformation : EventArgs
        {
            public LogLevel LogLevel { get; private set; }
            public PackTag PackTag { get; private set; }
            public string Content { get; private set; }
            public DeviceID DeviceID { get; private set; }
            public PackDescription PackDescription { get; private set; }

            public LogInformation(LogLevel logLevel, PackTag packTag, string content, DeviceID deviceID = QUATELIN.DeviceID.Unknown, PackDescription packDescription = QUATELIN.PackDescription.None)
            {
                this.LogLevel = logLevel;
                this.PackTag = packTag;
                this.Content = content;
                this.DeviceID = deviceID;
                this.PackDescription = packDescription;
            }
        }

        /// <summary>
        /// The delegate's type parameter is named LogInformation, and the event below closes it
        /// over the nested LogInformation class.
        /// </summary>
        public delegate void dLogInformation<LogInformation>(LogInformation logInformation);

        public static event dLogInformation<LogInformation> LogInfoReady;
        public static void Log(LogLevel logLevel, PackTag packTag, string content, DeviceID deviceID = DeviceID.Unknown, PackDescription packDescription = PackDescription.None)
        {
            LogInformation logInformation = new LogInformation(logLevel: logLevel, packTag: packTag, content: content, deviceID: deviceID, packDescription: packDescription);
            LogInfoReady?.Invoke(logInformation);
        }
    }
}
