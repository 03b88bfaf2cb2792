/*
 * Numeric codes for the module protocol: command bytes, battery sub-commands, date selectors,
 * event kinds, module control actions and result codes. Each member stands for a raw number, so
 * renumbering one changes which value it matches.
 */
namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// The high nibble is 1 for reads and 2 for writes, and the low nibble picks the group, e.g.
    /// 0x12 reads and 0x22 writes battery parameters.
    /// </summary>
    public enum BatteryCommand : int
    {
        ReadGeneralParameters = 0x11,
        WriteGeneralParameters = 0x21,
        ReadBatteryParameters = 0x12,
        WriteBatteryParameters = 0x22,
        ReadPeripheralsParameters = 0x13,
        WritePeripheralsParameters = 0x23,
        ReadMonitoringParameters = 0x14,
        ReadMonitoringParametersAll = 0x15,
        ReadStatistics = 0x16,
        WriteRTC = 0x26
    }

    /// <summary>
    /// Get and set codes mostly sit in adjacent pairs, e.g. GetCurve 0x27 and SetCurve 0x28. The
    /// digipot pair runs the other way round, with set at 0xd0.
    /// </summary>
    public enum CommandCode : byte
    {
        GetStatus = 0x00,
        GetModuleInfo = 0x01,
        SetModuleInfo = 0x02,
        GetInputChannelInfo = 0x03,
        SetInputChannelInfo = 0x04,
        GetOutputChannelInfo = 0x05,
        SetOutputChannelInfo = 0x06,
        GetDates = 0x07,
        SetDates = 0x08,
        SetReadingMode = 0x09,
        GetInputChannelInfoTechnical = 0x0a,
        SetInputChannelInfoTechnical = 0x0b,
        GetOversampleSettings = 0x0c,
        SetOversampleSettings = 0x0d,
        GetModuleParameters = 0x0e,
        SetModuleParameters = 0x0f,
        GetReading = 0x10,
        SetReading = 0x11,
        ResetMinMax = 0x12,
        GetCompensation = 0x13,
        SetCompensation = 0x14,
        GetCalibrationLimits = 0x20,
        SetCalibrationLimits = 0x21,
        GetCalibration = 0x22,
        SetCalibration = 0x23,
        CalibrateChannel = 0x24,
        GetOutputCalibration = 0x25,
        SetOutputCalibration = 0x26,
        GetCurve = 0x27,
        SetCurve = 0x28,
        GetOutput = 0x30,
        SetOutput = 0x31,
        GetOutputFloat = 0x32,
        SetOutputFloat = 0x33,
        DataLogging = 0x40,
        ReadDataLog = 0x41,
        SetDigipotValue = 0xd0,
        GetDigipotValue = 0xd1,
        GetADCReadings = 0xd2,
        GetProtocolVersion = 0xe0,
        SetProtocolVersion = 0xe1,
        /// <summary>
        /// ReadModuleMemory at 0xec follows the flash codes 0xe7 to 0xeb in value, though it is
        /// declared before them.
        /// </summary>
        ReadModuleMemory = 0xec,
        EraseFlash = 0xe7,
        BeginFirmwareUpdate = 0xe8,
        SetNextFlashWriteAddress = 0xe9,
        WriteFlash = 0xea,
        VerifyFlash = 0xeb,
        Unknown = 0xef,
        ResetLifetime = 0xf0,
        ReadLifetimes = 0xf1,
        ModuleControl = 0xf2,
        GetStatistics = 0xf3,
        SetAddress = 0xf4,
        ReadMfgTestResult = 0xf5,
        ReadEventLog = 0xf6,
        StartSelfTest = 0xf7,
        GetFirmwareVersion = 0xf8,
        GetBaseboardInfo = 0xf9,
        GetZoneInfo = 0xfa,
        GetZonePowerControl = 0xfb,
        GetModulePowerControl = 0xfc,
        GetModuleLed = 0xfd,
        UnlockConfig = 0xfe,
        ExtendedCmd = 0xff
    }

    public enum DateRequest : int
    {
        Manufacture = 0,
        ManufactureService = 1,
        AgentService = 2
    }

    public enum EventType : int
    {
        StatusChange = 0,
        LowBattery = 1,
        FlowWaring = 2,
        Generalfailure = 0xff
    }

    public enum ModuleControlType : int
    {
        MC_RESET = 0,
        MC_SLEEP = 1,
        MC_STANDBY = 2,
        MC_JUMPTOBOOTLOADER = 0xfb,
        MC_SAVECONFIGURATION = 0xfc,
        MC_JUMPTOAPPLICATION = 0xfd,
        /// <summary>
        /// Shares 0xfd with MC_JUMPTOAPPLICATION, so the two names are the same value and compare
        /// equal.
        /// </summary>
        MC_SWAPRUNMODE = 0xfd,
        MC_FACTORYRESET = 0xfe
    }

    public enum ResultCode : int
    {
        OK = 0,
        NotSet = 1,
        InvalidIndex = 2,
        InvalidColumn = 3,
        InvalidFlags = 4,
        AccessDenied = 5,
        InvalidPage = 6,
        NotYetImplemented = 7,
        Busy = 8,
        CalibrationError = 9,
        InvalidArgument = 10,
        /// <summary>
        /// BlockNumberSequenceError and DataLengthError share 9 and 10 with CalibrationError and
        /// InvalidArgument. A code cast from a number cannot tell them apart, and ToString may give
        /// either name.
        /// </summary>
        BlockNumberSequenceError = 9,
        DataLengthError = 10,
        TooManyBlocks = 11,
        FlashWriteError = 12,
        Failure = 13,
        FlashIsNotErased = 14,
        InvalidAddress = 0xfd,
        ProgramAddressFail = 0xfe,
        GeneralFailure = 0xff
    }
}
