/*
 * Declares the enums shared by the client: hand and device identity, connection and session
 * states, tracking and client modes, logging levels, wire-protocol ids for request and response
 * packs, configuration parameter tags and error status codes. Several are byte-backed or carry
 * explicit numbers because their values travel in packs or are compared against raw pack bytes, so
 * renumbering a member changes what is sent or matched. TrackingBridge, for example, matches pack
 * byte 1 against MESSAGE.Tracking and uses 0 and 1 as hand ids that line up with HAND_SIDE.
 */
using System;

namespace QUATELIN
{
    /// <summary>
    /// Determine the side of the const iHandSide 0 right and 1 left
    /// </summary>
    public enum HAND_SIDE
    {
       /// <summary>
       /// Code elsewhere treats hand ids numerically: TrackingBridge routes id 0 to the right-hand
       /// path and 1 to the left, matching these values, while its ComposeCalibrationMessage writes
       /// "1" for RIGHT and "0" for LEFT, the reverse. A zero-initialised HAND_SIDE is RIGHT.
       /// </summary>
       LEFT=1,//they were inverted:so leftside in unity is 0x01
       RIGHT=0
    }
    public enum FINGER_CLOSURE
    {
        /// <summary>
        /// The two ends of a byte, 0 and 255, so a closure fits in one byte; values in between are
        /// not members but can still be cast to this type.
        /// </summary>
        OPENED = 0x00,
        CLOSED = 0xFF
    }
    /// <summary>
    /// Current status enum
    /// </summary>
    public enum CURRENT_STATUS
    {
        /// <summary>
        /// No explicit values: DISCONNECTED is 0, CONNECTING 1 and CONNECTED 2, so inserting a
        /// member shifts every one after it.
        /// </summary>
        DISCONNECTED,
        CONNECTING,
        CONNECTED
    }
    /// <summary>
    /// Tracking enum
    /// </summary>
    public enum TRACKING_ALGO_MODE
    {//local or remote
        LOCAL = 0,
        REMOTE = 1,
    }
    /// <summary>
    /// Tracking enum
    /// </summary>
    public enum TRACKING_CLIENT_VERSION
    {
        V0 = 0,
        V1 = 1, // old Version
        /// <summary>
        /// V2 and V3 take 2 and 3 by counting on from V1 = 1.
        /// </summary>
        V2, //  new Version with calibration having features of client calibration even enabled on the same client application
        V3,
    }
    public enum RUNNING_MODE
    {
        DEMO = 0,
        DEVELOPER = 1,
    }
    #region non WrapperClient enum (triggered events?...)

    public enum PREAMBLE
    {
        DEVICE = 0,
        DONGLE = 1,
    }


    public enum CLIENT_VERSION
    {
        /// <summary>
        /// Unity version == DEFAULT, Unreal version == VERSION_ROT_ANGLES
        /// </summary>
        AUTOMATIC = 0,
        /// <summary>
        /// AUTOMATIC is 0, so a zero-initialised field of this type means AUTOMATIC rather than
        /// DEFAULT.
        /// </summary>
        DEFAULT = 1,
        VERSION_ROT_ANGLES = 2,
        VERSION_ROT_VALUES = 3,

    }

    public enum ACTUATION_POINT
    {
        THUMB = 0,
        INDEX = 1,
        MIDDLE = 2,
        PALM = 3,
    }
    public enum DeviceID
    {
        /// <summary>
        /// First and Second count on from Unknown = -1 to 0 and 1, the same numbers TrackingBridge
        /// tests device ids against.
        /// </summary>
        Unknown = -1,
        First,
        Second
    }

    public enum MODE_LOOP
    {
        OPEN = 0,
        CLOSE = 1,

    }


    /// <summary>
    /// Touch Log wrapper enum
    /// </summary>
    public enum LOG_TYPE
    {
        /// <summary>
        /// LOG_TYPE and LogLevel share names and the values 0 to 2, so a cast between them keeps
        /// the level.
        /// </summary>
        ERROR = 0,
        DEBUG = 1,
        VERBOSE = 2,

    }

    public enum LogLevel
    {
        ERROR = 0,
        DEBUG = 1,
        VERBOSE = 2,
    }
    /// <summary>
    /// TD Pack description
    /// </summary>
    public enum PackDescription
    {
        None = 0,
        GetDeviceStatus = 1,
        GetConfigParam_FV = 2,
        EnableRunning = 3,
        ActuationPack = 4,
        TrackingPack = 5,

        ImuSampleRateSelection = 6,
        ConnectConfirm = 7
    }

    public enum PackTag
    {
        REQ = 0,
        PACK = 1,
        RES = 2,
        EVENTS = 3,
        //fromPC --> IHaptic Feedback 
        FROM_ClIENT = 4,
        //fromIHF to ClientServer (containing TD serial port buffer map data for each device) 
        TO_CLIENT = 5
    }


    public enum STATUS_CODE
    {
        NO_ERROR = 0,
        CHECKSUM_ERROR = 1,
        INVALID_DATA_LENGTH = 2,
        REQUEST_NOT_SUPPORTED = 3,
        REQUEST_INVALID_STATE = 4,
        PARAM_NOT_SUPPORTED = 5,
        INTERNAL_ERROR = 6,
        REQUEST = 7
    }

    public enum BytesIndexPositions
    {
        /// <summary>
        /// Fixed byte offsets in a pack header: preamble at 0, pack id at 1 and a two-byte payload
        /// size at 2 and 3. TrackingBridge reads the pack id at offset 1 in the same way.
        /// </summary>
        PREAMBLE = 0,
        PACK_ID = 1,
        PACK_PAYLOAD_SIZE_0 = 2,
        PACK_PAYLOAD_SIZE_1 = 3
    }

    public enum RequestPackIdDevice : byte
    {
        /// <summary>
        /// Byte-backed so a member can be stored directly as the id byte. Values 10 to 13 are not
        /// assigned; ENABLE_RUNNING and ACT_AND_TRACK_DATA sit at 14 and 15, the same numbers
        /// MESSAGE uses for EnableRunning and Tracking.
        /// </summary>
        CONNECTION_CONFIRM = 0,
        GET_DEVICE_STATUS = 1,
        CONFIG_PARAM = 2,
        SET_PARAM_VALUE = 3,
        PING = 4,
        TEXTURE_START = 5,
        TEXTURE_DATA = 6,
        TEXTURE_STOP = 7,
        IMU_CALIBRATE = 8,
        ENABLE_SLAVE_BLE = 9,
        ENABLE_RUNNING = 14,
        ACT_AND_TRACK_DATA = 15
    }

    public enum RequestPackIdDongle : byte
    {
        /// <summary>
        /// Dongle ids start at 0 like the device ids, so the id byte alone does not tell a dongle
        /// request from a device request.
        /// </summary>
        FW_REV = 0,
        BLE_SCAN_ENABLE = 1,
        BLE_GET_SCAN_LIST = 2,
        BLE_CONNECT_DEVICE = 3,
        BLE_GET_CONNECTED_DEVICES = 4,
        BLE_RELEASE_DEVICE = 5
    }

    /// <summary>
    /// Byte 1 of a good response pack: the pack id of the request it answers
    /// </summary>
    public enum MESSAGE : byte
    {
        /// <summary>
        /// Response ids equal the request ids for 0 to 3, 14 and 15; ActuationRequest at 16 has no
        /// counterpart in RequestPackIdDevice.
        /// </summary>
        ConnectConfirm = 0,
        GetDeviceStatus = 1,
        GetConfigParam = 2,
        SetConfigParam = 3,
        EnableRunning = 14,
        Tracking = 15,
        ActuationRequest = 16
    }



    public enum DongleType
    {
        NONE = 0,
        BLE = 1,
        WIRED = 2
    }

    public enum DeviceType
    {
        TOUCH_DIVER = 0,
        TOUCH_KEY = 1,
    }

    public enum HAND_MODEL
    {
        CLap_Hand = 0,
        Quatelin_Hand = 1,
    }
    public enum ImuSampleRate
    {
        /// <summary>
        /// Each value is the rate in hertz, so a cast gives the number directly: (int)HIGH is 100,
        /// one sample every 10 ms.
        /// </summary>
        LOW = 50, //Hz
        HIGH = 100 //Hz
    }
    public enum TRACK_DATA_SELECTION
    {
        IMUTemperature = 0,
        ToFRange = 1,
        TemperatureSensorRaw = 2,
        FsarSensorRaw = 3
    }
    /// <summary>
    /// Touch device Config param enum
    /// </summary>
    public enum ConfigParam : byte
    {
        /// <summary>
        /// Each member pairs a byte id with the short text tag passed to TDConfigParam.
        /// </summary>
        [TDConfigParam("FV")] // Firmware revision
        FW_REVISION = 0,

        [TDConfigParam("DN")] // Device Name
        DEVICE_NAME = 1,

        [TDConfigParam("CTH")] // Configuration Thimble Hash
        CALIBRATION_THIMBLE_HASHTABLE = 2,

        [TDConfigParam("SNI")]
        SENSOR_NODE_IDENTIFICATION = 3,

        [TDConfigParam("Text")]
        TEXTURE_ID_MAP = 4,

        [TDConfigParam("TCO")]
        TOF_CALIBRATION_OFFSET = 5,

        [TDConfigParam("SN")] // Serial Number
        SERIAL_NUMBER = 6,

        [TDConfigParam("THR")]
        THIMBLE_HW_REVISION = 7,

        [TDConfigParam("TID")]
        THIMBLE_IDENTIFICATION = 8,

        [TDConfigParam("TSO")]
        SERVO_DEFAULT_POSITION = 9,

        [TDConfigParam("P2PRO")]
        PART_TO_PART_RANGE_OFFSET = 10,

        [TDConfigParam("XTCR")]
        CROSSTALK_COMPENSATION_RATE = 11,

        [TDConfigParam("TLV")]
        TEXTURE_LIBRARY_REVISION = 12,

        [TDConfigParam("ICO")]
        IMU_CALIBRATION_OFFSET = 13,

        /// <summary>
        /// No member takes 14, so IMU_SAMPLE_RATE's id is 15; give new members explicit values to
        /// keep existing ids stable.
        /// </summary>
        [TDConfigParam("ISR")] // Imu Sampling Rate
        IMU_SAMPLE_RATE = 15

    }
    /// <summary>
    /// Enum with errors described on Error Codes docs and their messages
    /// </summary>
    public enum StatusCode
    {
        #region Generic errors
        /// <summary>
        /// Codes are grouped by hundreds: 1xx for failures to start, 2xx for failures while
        /// running, 3xx for failures while stopping. Every member, OK included, sets
        /// autoRetryOnError to true, and OK carries an empty message.
        /// </summary>
        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "")]
        OK = 0,

        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "Can't start generic error: Device Disconnected!")]
        START_GENERIC_ERROR = 100,

        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "Unable to start, connect at least one thimble and retry!")]
        CONNECT_THIMBLE = 101,

        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "Unable to start, connect the right thimbles matched to the bracelet and retry!")]
        WRONG_THIMBLES = 102,

        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "Battery is too low, cannot start!")]
        BATTERY_TOO_LOW = 103,

        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "Can't start while the devices are connected to the power supply!")]
        RUNNING_DEVICE_CHARGING = 104,

        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "You have an incompatible firmware, finger tracking will not work properly!")]
        FIRMWARE_COMPATIBILITY = 105,

        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "Error while setting IMU Sample Rate! Device Disconnected!")]
        SET_IMU_SAMPLE_RATE_ERROR = 106,

        #endregion

        #region Tracking errors
        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "Too many consecutive sensor errors on Device! It is disconnected!")]
        CONSECUTIVE_TRACKING_ERRORS = 200,

        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "BLE Dongle disconnected while running, Session stopped!")]
        DONGLE_DISCONNECT_RUNNING = 201,

        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "TouchDIVER disconnected while running, Session stopped!")]
        TD_DISCONNECT_RUNNING = 202,
        #endregion
        #region Stop errors
        [QuateLinError(
            autoRetryOnError: true,
            errorMessage: "Generic error occurred while stopping session!")]
        STOP_GENERIC_ERROR = 300,
        #endregion
    }
    /// <summary>
    /// General Status enum
    /// </summary>
    public enum STATUS
    {
        /// <summary>
        /// Implicit numbering runs from DISCONNECTED = 0 up to UTILITY = 8; any code holding these
        /// as numbers sees them shift if members are reordered.
        /// </summary>
        DISCONNECTED,
        IDLE,
        STARTING,
        RUNNING,
        STOPPING,
        UPLOADING_TEXTURES,
        CONNECTING_DEVICE,
        CALIBRATION,
        UTILITY

    }
    #endregion
}
