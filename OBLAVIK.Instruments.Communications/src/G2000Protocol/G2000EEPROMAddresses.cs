/*
 * Fixed G2000 EEPROM addresses held as ushort constants, so each fits a 16-bit address without a
 * cast; being const, their values are copied into any code that uses them, which must be rebuilt
 * if one changes.
 */
namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    /// <summary>
    /// EEPROM Address assignments for G2000 Devices
    /// </summary>
    public static class G2000EEPROMAddresses
    {
        public const ushort Setup       = 0x0001;
        public const ushort UoM         = 0x000e;
        public const ushort LowFlow     = 0x000f;
        public const ushort Language    = 0x0011;
        public const ushort Pod         = 0x0012;
        public const ushort Logo        = 0x0033;
        public const ushort Model       = 0x0034;
        public const ushort Options     = 0x0035;
        public const ushort SerialNumber= 0x0036;
    }
}
