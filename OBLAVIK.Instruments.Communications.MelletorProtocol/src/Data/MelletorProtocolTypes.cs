using System;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    /// <summary>
    /// Values below 0x20 are base types. Nullable 0x20, Record 0x40 and Array 0x80 are bits OR'd
    /// onto a base, so an array of U16 is 0x80 | 0x02 = 0x82. Test these modifiers with masks, not
    /// with equality.
    /// </summary>
    [Flags]
    public enum MelletorDataTypes : byte
    {
        /// <summary>
        /// Undefined sets every bit, so HasFlag(Array), HasFlag(Record) and HasFlag(Nullable) all
        /// return true for it. Check for Undefined before testing modifier bits.
        /// </summary>
        Undefined = 0xFF,
        U8 = 0x00,
        S8 = 0x01,
        U16 = 0x02,
        S16 = 0x03,
        U32 = 0x04,
        S32 = 0x05,
        Single = 0x06,
        Double = 0x07,
        NullTerminatedString = 0x08,
        LengthPrefixedString = 0x09,
        Boolean = 0x0A,
        U64 = 0x0B,
        S64 = 0x0C,
        Guid = 0x0D,
        Date = 0x0E,
        Time = 0x0F,
        DateTime = 0x10,
        Multiple = 0x11,
        LengthPrefixedWideString = 0x12,
        // The codes of Integer, Decimal and NullTerminatedWideString (which MelletorDataTypeInfo
        // names) are chosen, the next free ones: the repo does not give them.
        Integer = 0x13,
        Decimal = 0x14,
        NullTerminatedWideString = 0x15,
        Nullable = 0x20,
        Record = 0x40,
        /// <summary>
        /// RecordData carries the Record bit plus 0x01, so HasFlag(Record) is true for it as well.
        /// </summary>
        RecordData = 0x41,
        Array = 0x80
    }

    /// <summary>
    /// These codes number types differently from MelletorDataTypes. DOUBLE is 4 here but Double is
    /// 0x07 there, so one must not be cast to the other.
    /// </summary>
    public enum LogDataTypes : byte
    {
        BYTE = 0,
        UINT16 = 1,
        UINT32 = 2,
        FLOAT = 3,
        DOUBLE = 4,
        STRING = 5,
        ARRAY = 6
    }

    public enum EventTypes : byte    {
        Information = 0,
        Error = 1,
        Warning = 2,
        Debug = 3      
    }


    [Flags]
    public enum StorageAreas : ushort
    {
        /// <summary>
        /// All is zero, so HasFlag(All) is true for every value. Detect it with == instead. Areas
        /// combine as bits, e.g. Readings | EventLog is 0x0009.
        /// </summary>
        All = 0x0000,
        Readings = 0x0001,
        SamplePoints = 0x0002,
        SiteQuestions = 0x0004,
        EventLog = 0x0008,
        CalibrationHistory = 0x0010,
        GasBottles = 0x0020,
        Routes = 0x0040,
        TemporaryData = 0x0080,
        Alarms = 0x0100,
        Technicians = 0x0200,
        SystemCounters = 0x0400,
        ReadingsWithTWA = 0x0800,
        /// <summary>
        /// 0xFFFF includes every area bit, so HasFlag of any area is true for it, while All carries
        /// none.
        /// </summary>
        FacoryReset = 0xFFFF
    }

    /// <summary>
    /// Bits combine, e.g. Open | Command | Read is 0x0015. Values 0x0100 to 0x0800 carry no flag.
    /// </summary>
    [Flags]
    public enum SQLFlags : ushort
    {
        Open = 0x0001,
        Close = 0x0002,
        Command = 0x0004,
        Run = 0x0008,
        Read = 0x0010,
        Create = 0x0020,
        Write = 0x0040,
        AutoClose = 0x0080,
        RunFile = 0x1000,
        ReplyFile = 0x2000        
    }

    [Flags]
    public enum MelletorSetTimeDate : byte
    {
        SetDate     = 0x01,
        SetTime     = 0x02,
        SetTimeAndDate = 0x03,
        /// <summary>
        /// SetTimeZone, SetDST, SetDateFormat, SetTimeFormat and SetFromGNSS are single bits that
        /// combine, e.g. SetTimeZone | SetDST is 0x0C.
        /// </summary>
        SetTimeZone = 0x04,
        SetDST      = 0x08,

        SetDateFormat = 0x10,
        SetTimeFormat = 0x20,

        SetFromGNSS = 0x40
    }

    /// <summary>
    /// Reading kinds combine as bits, e.g. Raw | Filtered is 0x18.
    /// </summary>
    [Flags]
    public enum MelletorReadingTypes : int
    {
        UserCalLinear = 0x01,
        FactoryLinear = 0x02,
        AgentLinear = 0x04,
        Raw = 0x08,
        Filtered = 0x10,
        Minimum = 0x20,
        Maximum = 0x40,
    }

    /// <summary>
    /// Not a flags type: each value is one whole command byte. OR'ing PowerOff with Sleep gives
    /// 0x81, which is PowerOffWithPurge.
    /// </summary>
    public enum MelletorDeviceControls : byte
    {
        ControlledReset     = 0x00,
        Sleep               = 0x01,
        Sleep2              = 0x02,
        Sleep3              = 0x03,
        Wake2               = 0x04,
        RestoreCalibrationsToFactory = 0x20,
        RestoreCalibrationsToAgent = 0x21,
        RestoreSystemToFactory = 0x22,
        PowerOff = 0x80,
        PowerOffWithPurge   = 0x81,
        HardReset           = 0x82,
        LockUI              = 0xF0,
        UnlockUI            = 0xF1
    }

    /// <summary>
    /// These are plain codes, not bits, so HasChanges is 2 rather than a combination with
    /// NoChanges.
    /// </summary>
    public enum ModuleTransactionOption : int
    {
        Clear               = 0x0000,
        NoChanges           = 0x0001,
        HasChanges          = 0x0002
    }

    public enum OutputChannelTypes : byte
    {
        Digital       = 0x00,
        Integer       = 0x01,
        mA            = 0x02
    }

    public static class OutputChannelCodes
    {        
        public const UInt16 Pump1 = 0x0000;
        public const UInt16 Solenoid = 0x0010;
    }




    public enum GpsMode : int
    {
        GNSSSTATE_UNKNOWN = 0,
        GNSSSTATE_NOT_INSTALLED = 1,
        GNSSSTATE_INITIALISING = 2,
        GNSSSTATE_FIX_INVALID = 3,
        GNSSSTATE_NO_UTC_OR_POSITION = 4,
        GNSSSTATE_UTC_ONLY = 5,
        GNSSSTATE_2DFIX = 6,
        GNSSSTATE_3DFIX = 7,
        GNSSSTATE_D3DFIX = 8,
        /// <summary>
        /// FAILED and STOPPED sit at 254 and 255, apart from the state sequence 0 to 8.
        /// </summary>
        GNSSSTATE_FAILED = 254,
        GNSSSTATE_STOPPED = 255
    }

    public enum FixQuality : int
    {
        /// <summary>
        /// Values 0 to 5 follow the NMEA GGA fix quality digit.
        /// </summary>
        Invalid = 0,

        GPS = 1, // Could be 2d or 3d
        DGPS = 2, // 2d or 3d        
        PPS = 3, // Precise positioning service
        RTK = 4,  // Fixed RTK - cm accuracy               
                
        FloatRTK = 5, // Float RTK (decimetre accuracy)        

        // Not used in standard NMEA, mostly used in laptop gps unit drivers
        Estimated = 6, // Dead reckoning 
        Manual = 7, // Manual input position
        Simulated = 8 // Simulator
    }

    public enum FixModes : int
    {
        Autonomous = 0,
        DGPS = 1,
        DR = 2, // Dead reckoning
        Coarse = 3, // Coarse position estimate, L1 C/A signal only
        Simulated = 4,
        NotValid = 5
    }

    public enum FixTypes : int
    {
        None = 0,
        TwoD = 1,
        ThreeD = 2
    }

    public enum WifiMode : int
    {
        WIFI_NOTCONNECTED = 0,
        WIFI_CONNECTING = 1,
        WIFI_CONNECTED = 2,
        WIFI_CONNECTION_FAILED = 3,
        WIFI_SAVING = 4,
        WIFI_SAVE_COMPLETED_OK = 5,
        WIFI_SAVE_FAILED = 6,
        WIFI_SCANNING = 7,
        WIFI_DISABLED_NOT_FITTED = 255
    }

    public enum WiFiNetworkSettings : int
    {
        /// <summary>
        /// SSID of network
        /// 
        /// </summary>
        WIFI_BET_SSID = 0,
        WIFI_BET_PASSWORD = 1,
        WIFI_BET_IP = 2,
        WIFI_BET_SUBNETMASK = 3,
        WIFI_BET_DNS = 4,
        WIFI_BET_DHCP = 5,
        WIFI_BET_AUTO = 6
    }

    public enum WifiSettings : int
    {
        WIFI_ENABLED = 0,
        WIFI_AUTOCONNECT = 1
    }

    /// <summary>
    /// Values are explicit keys. Entries marked notused still hold 8, 9, 19 and 24, so giving those
    /// numbers to a new key would make it clash.
    /// </summary>
    public enum ConfigurationSettings : int
    {
        CFG_AGENTSERVICEENABLED = 0,
        CFG_AUTOPOWEROFFDELAY = 1,
        CFG_BLUETOOTHDISCOVERYON = 2,
        CFG_BLUETOOTHENABLED = 3,
        CFG_CANCHANGEUOM = 4,
        CFG_CANEDITIDS = 5,
        CFG_CANSETTIMEANDDATE = 6,
        CFG_CANTURNOFFGPS = 7,
        CFG_DATEFORMATnotused = 8,
        CFG_DSTnotused = 9,
        CFG_GNSS = 10,

        CFG_H2PREWARNINGLEVEL = 11,

        CFG_LASTTECHNICIANID = 12,
        CFG_POWEROFFPURGETIME = 13,
        CFG_AUTOOFFENABLE = 14,
        CFG_SAMPLEPOINTLABELSIZE = 15,
        CFG_SAMPLEPURGETIME = 16,
        CFG_SECONDLEVELGROUPNAME = 17,
        CFG_SERVICEPLAN = 18,
        CFG_SETCLOCKFROMGNSSnotused = 19,
        CFG_LOWFLOWLIMIT = 20,
        CFG_OVERPRESS = 21,
        CFG_SHOWPEAKREADINGS = 22,
        CFG_TECHNICIANLOGINENABLED = 23,
        CFG_TIMEZONEIDnotused = 24,
        CFG_TOPLEVELGROUPNAME = 25,
        CFG_TWAPERIODMINUTES = 26,
        CFG_IDSORTORDER = 27,
        CFG_MAXSPLABELLENGTH = 28,
        CFG_CH4_HYDOCARBON_ADJUSTMENT = 29,
        CFG_ALLOW_CH4_HCADJ = 30,

        CFG_TOUCHENABLE = 31,
        CFG_BLUETOOTH_AUTO_CONNECT = 32,
        CFG_BLUETOOTH_CONNECT_ADDR = 33,

        CFG_BATTERY_SERIAL_NUM = 34, // string
        CFG_BATTERY_TYPE = 35, // enum BATTERY_TYPE
        CFG_BATTERY_LOW_LEVEL = 36, // int
        CFG_BATTERY_NORMAL_LEVEL = 37, // int
        CFG_BATTERY_CRITICAL_LEVEL = 38, // int
        CFG_BATTERY_TERMINATE_LEVEL = 39, // int
        CFG_EMUPRESSURE = 40, // int
        CFG_EMUIRBENCH = 41, // int
        CFG_EMUAFFINITY = 42, // int
        CFG_SET_GNSS_TIME = 43, // bool

        CFG_CURRENT_TIMEZONE = 44, // var char array, IANA time zone name
        CFG_USE_DAYLIGHT_SAVING = 45, // bool
        CFG_DATE_FORMAT = 46, // var char null term, YMD DMY or MDY
        CFG_USE_12HOUR_CLOCK = 47, // bool
        CFG_BACKLIGHT_BRIGHTNESS = 48, // byte : percentage half integer 0.5...100.0
        CFG_BACKLIGHT_MINUTES = 49, // int
        CFG_BACKLIGHT_SECONDS = 50, // int
        CFG_BACKLIGHT_TIMEOUT_ENABLED = 51, // bool
        CFG_DEBUG_MASKS = 52, // uint
        /// <summary>
        /// CFG_H2PREWARNINGLEVEL (11) and CFG_H2PREWARNLEVEL (53) are separate keys with
        /// near-identical names. Pick between them by number.
        /// </summary>
        CFG_H2PREWARNLEVEL = 53, // float,
        CFG_H2WARNLEVEL = 54, // float
        CFG_BT_AUTO_CONNECT_TYPE = 55, // enum BT_AUTO_CONNECT_TYPE
        CFG_BT_AUTO_CONNECT_MODULE_TYPE = 56, // enum BT_MODULE_TYPE
        CFG_BT_AUTO_CONNECT_NAME = 57, // var char array
        CFG_BT_MODULE_TYPE = 58 // enum BT_MODULE_TYPE
    }

    public enum ConfigurationTypes : int
    {
        TYPE_CFG_IDENTITY = 0,
        TYPE_CFG_RUN = 1,
        TYPE_CFG_WIFI = 2,
        TYPE_WIFI_NETWORKS = 3,
        TYPE_CFG_CFG = 4,
        TYPE_CFG_CAL_DATE = 5,
        /// <summary>
        /// TYPE_CFG_SIZE is one more than the highest other type. Keep it above any type added.
        /// </summary>
        TYPE_CFG_SIZE = 6
    }

    public enum EventCodes : byte
    {
#pragma warning disable
        /// <summary>
        /// Initialising event
        /// </summary>
        INIT = 0x00,

        /// <summary>
        /// Device has started
        /// </summary>
        START,

        /// <summary>
        /// Device has stopped
        /// </summary>
        STOPPED,

        /// <summary>
        /// Device has experienced an error
        /// </summary>
        ERROR,

        /// <summary>
        /// Device has experienced an information event
        /// </summary>
        INFO,

        /// <summary>
        /// Device has experienced an warning event
        /// </summary>
        WARNING,

        /// <summary>
        /// A device has a potential change of configuration, however whether a change has occurred depends on subsequent ON or OFF event
        /// </summary>
        CHANGE,

        DATA,

        /// <summary>
        /// A device has had a option switch on (including irb)
        /// </summary>
        ON,

        /// <summary>
        /// A device has had u option switch off
        /// </summary>
        OFF,
#pragma warning restore
    }

    /// <summary>
    /// Keys are explicit and have gaps (20, 22 to 31, 33, 34, 40 to 44), so they cannot be iterated
    /// as a continuous range.
    /// </summary>
    public enum IdentitySettings : int
    {
#pragma warning disable
        IDENTITY_BRANDINGCODE = 0,      
        IDENTITY_BRANDINGNAME = 1,
        IDENTITY_GPSFITTED = 2,
        IDENTITY_MAXREADINGQTY = 3,
        IDENTITY_MAXSAMPLEPOINTQTY = 4,
        IDENTITY_MCERTS = 5,
        IDENTITY_MODELCODE = 6,
        IDENTITY_PRODUCTNAME = 7,
        IDENTITY_SERIALNUMBER = 8,
        IDENTITY_STATUS = 9,
        IDENTITY_INTERNALFLOWINSTALLED = 10,
        IDENTITY_TECHLOGININSTALLED = 11,
        IDENTITY_BLUETOOTHFITTED = 12,
        IDENTITY_WIFI_FITTED = 13,
        IDENTITY_PARTNUMBER = 14,
        IDENTITY_COMPASS_FITTED = 15,
        /// <summary>
        /// The overall build number comes as four keys, 16 to 19, one per part, so a full version
        /// needs all four read.
        /// </summary>
        IDENTITY_OVERALL_BUILD_MAJOR = 16,
        IDENTITY_OVERALL_BUILD_MINOR = 17,
        IDENTITY_OVERALL_BUILD_BUILD = 18,
        IDENTITY_OVERALL_BUILD_PRE_STRING = 19,
        IDENTITY_CAN_MEASURE_TEMP = 21,
        IDENTITY_RESN2_PERMITTED = 32,
        IDENTITY_GAMSOFT_CONNECTED = 35,
        IDENTITY_CAN_MEASURE_REAL_PRESSURE = 36,
        IDENTITY_MODULE_TRANSACTION = 37,
        IDENTITY_REQUIRE_CHECK_DISTANCE = 38,
        IDENTITY_DISTANCE = 39,
        IDENTITY_CFG_SYST_PRESS_NOID_FLAG = 45,
#pragma warning restore
    }

    public enum RunTimeData : int
    {
#pragma warning disable
        RUN_LASTSAMPLEPOINTID = 0,

        RUN_LASTSECONDLEVELGROUPID = 1,

        RUN_LASTTOPLEVELGROUPID = 2,

        RUN_LASTUSERCALIBRATIONTIME = 3,

        RUN_TOTALONTIME = 4,

        RUN_TOTALPUMPRUNTIME = 5,

        RUN_SAMPLEPOINT_VIEWMODE = 6,

        RUN_SAMPLEPOINT_GROUPBY = 7,

        RUN_SAMPLEPOINT_SORTBY = 8,

        RUN_SAMPLEPOINT_FILTERBY = 9,

        // 0-3 is all
        RUN_ZOOMED_READING_SCREEN = 10
#pragma warning restore
    }
}
