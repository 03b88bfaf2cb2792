namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    /// <summary>
    /// All possible EEPROM data types indexed by their setting type IDs, 
    /// the value stored is the equivalent EEPROMAddresses field type required to get the value of the field.
    /// </summary>
    public enum eeprom_type : byte
    {
    /// <summary>
    /// Unsigned 8 Bit Integer
    /// </summary>
        type_u8 = 1,
    /// <summary>
        /// Unsigned 16 bit Integer
        /// </summary>
        type_u16 = 2,
    /// <summary>
        /// Unsigned 32 bit integer
        /// </summary>
        type_u32 = 3,
    /// <summary>
        /// time of day represented in seconds of the day
        /// </summary>
        type_time = 4,
    /// <summary>
        /// Unix epoch date since 1/1/1970
        /// </summary>
        type_date = 5,
    /// <summary>
        /// Signed 8bit integer
        /// </summary>
        type_s8 = 129,
    /// <summary>
        /// Signed 16 Bit Integer
        /// </summary>
        type_s16 = 130,
    /// <summary>
        /// Signed 32 bIt Integer
        /// </summary>
        type_s32 = 131,
    /// <summary>
        /// An ASCII string that is null terminated, packaged as an unsigned 16 bit address followed by a null terminated string for the setting value, adds addressing to the normal address to set within the string
        /// </summary>
        type_varlenstring = 32,
    /// <summary>
        /// An ASCII string padded with spaces to the length given by the value of the type 0-31 characters, this can have a tailing null character or not depending on the access level of the parameter.
        /// </summary>
        type_stringlen1 = 33,
        /// <summary>
        /// Each type_stringlenN code equals 32 + N, so the fixed string length is the code minus
        /// 32; for example 40 gives 8 characters.
        /// </summary>
        type_stringlen2 = 34,
        type_stringlen3 = 35,
        type_stringlen4 = 36,
        type_stringlen5 = 37,
        type_stringlen6 = 38,
        type_stringlen7 = 39,
        type_stringlen8 = 40,
        type_stringlen9 = 41,
        type_stringlen10 = 42,
        type_stringlen11 = 43,
        type_stringlen12 = 44,
        type_stringlen13 = 45,
        type_stringlen14 = 46,
        type_stringlen15 = 47,
        type_stringlen16 = 48,
        type_stringlen17 = 49,
        type_stringlen18 = 50,
        type_stringlen19 = 51,
        type_stringlen20 = 52,
        type_stringlen21 = 53,
        type_stringlen22 = 54,
        type_stringlen23 = 55,
        type_stringlen24 = 56,
        type_stringlen25 = 57,
        type_stringlen26 = 58,
        type_stringlen27 = 59,
        type_stringlen28 = 60,
        type_stringlen29 = 61,
        type_stringlen30 = 62,
        type_stringlen31 = 63,
        /// <summary>
        /// an unknown data type that is not supported by the EEPROM Protocol
        /// </summary>
        type_invalid = 64,
    }
}
