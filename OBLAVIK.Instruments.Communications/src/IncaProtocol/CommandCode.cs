/*
 * Byte-sized InCa command codes. Request codes run from 0x41 to 0x6B, response codes from 0x81 to
 * 0xa3, and ACK and NAK use the standard ASCII control values. Every value must stay within a
 * byte, and a new code must not reuse a value that is already taken.
 */
namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    /// <summary>
    /// Enumeration representing the possible command code fields for InCa Protocol.
    /// </summary>

    public enum CommandCode : byte
    {
        /// <summary>
        /// As the zero value, NOTSET is what a default-initialised CommandCode holds.
        /// </summary>
        NOTSET                  = 0x00,
        /// <summary>
        /// 0x06 and 0x15 are the ASCII ACK and NAK control characters.
        /// </summary>
        ACK                     = 0x06,
        NAK                     = 0x15,
        /// <summary>
        /// Each Get code from here to GetEEPROMSize has a same-named response code exactly 0x40
        /// higher, e.g. GetMemory 0x46 and Memory 0x86.
        /// </summary>
        GetCurrentTimeDate      = 0x41,
        SetCurrentTimeDate      = 0x42,
        GetVersionNumber        = 0x43,
        GetSerialNumber         = 0x44,
        GetBatteryStatus        = 0x45,
        GetMemory               = 0x46,
        ClearMemory             = 0x47,
        GetEEPROM               = 0x48,
        SetEEPROM               = 0x49,
        GetDownloadData         = 0x4a,
        GetEventlog             = 0x4b,
        OperatePump             = 0x4c,
        GetChannel              = 0x4d,
        CalibrateChannel        = 0x4e,
        ColdStart               = 0x4f,
        GetAlarmParameters      = 0x50,
        SetAlarmParameters      = 0x51,
        GetLoggingParameters    = 0x52,
        SetLoggingParameters    = 0x53,
        GetPumpStatus           = 0x54,
        GetInternalEEPROM       = 0x55,
        SetInternalEEPROM       = 0x56,
        FlashMode               = 0x57,
        GetEEPROMParameter      = 0x58,
        GetEEPROMParameterValue = 0x59,
        GetEEPROMSize           = 0x5a,
        SetEEPROMParameterValue = 0x5b,
        SetDisplay              = 0x5c,
        SetDef                  = 0x5d,
        PressKey                = 0x5e,
        SetSer                  = 0x5f,
        /// <summary>
        /// From here on, requests no longer pair with a response 0x40 higher: GetScreenShot 0x60
        /// pairs with SCRNSHT 0x9b, because 0xa0 is RSP_EnumValues.
        /// </summary>
        GetScreenShot           = 0x60,
        GetCapabilities         = 0x61,
        GetChannelData          = 0x62,
        GetDataFormat           = 0x63,
        SetIDTitle              = 0x64,
        GetIDs                  = 0x65,
        SetIDs                  = 0x66,
        GetEnumValues           = 0x67,
        GetIDTitle              = 0x68,
        GetChannelDataEx        = 0x69,
        GetUnitEnumerations     = 0x6A,
        PowerOff                = 0x6B,
        
        /// <summary>
        /// 0x7f lies between the request range and the response range.
        /// </summary>
        ResetCommunications     = 0x7f,
        CurrentTimeDate         = 0x81,
        VersionNumber           = 0x83,
        SerialNumber            = 0x84,
        BatteryStatus           = 0x85,
        Memory                  = 0x86,
        EEPROM                  = 0x88,
        DownloadData            = 0x8a,
        Eventlog                = 0x8b,
        Channel                 = 0x8d,
        AlarmParameters         = 0x90,
        LoggingParameters       = 0x92,
        PumpStatus              = 0x94,
        InternalEEPROMData      = 0x95,
        EEPROMParameter         = 0x98,
        EEPROMParameterValue    = 0x99,
        EEPROMSize              = 0x9a,
        /// <summary>
        /// Response codes from here are numbered one after another, from 0x9b to 0xa3.
        /// </summary>
        SCRNSHT                 = 0x9b,
        RSP_Capabilities        = 0x9c,
        RSP_ChannelData         = 0x9d,
        RSP_DataFormat          = 0x9e,
        RSP_IDs                 = 0x9f,
        RSP_EnumValues          = 0xa0,
        RSP_GetTitles           = 0xa1,
        RSP_ExtendedChannelData = 0xa2,
        RSP_UnitEnumerations    = 0xa3,
        /// <summary>
        /// ENDOFRESPONSES is one above the highest response code, 0xa3.
        /// </summary>
        ENDOFRESPONSES          = 0xa4
    }
}
