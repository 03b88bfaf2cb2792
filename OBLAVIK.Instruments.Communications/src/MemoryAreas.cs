/*
 * Names instrument memory areas as flags, each a distinct single bit from 0x1 to 0x8000, so
 * several areas combine into one value with bitwise OR and are tested by masking.
 */
using System;

namespace OBLAVIK.Instruments.Communications
{
    /// <summary>
    /// All is 0, so it cannot be combined with or tested like the other bits.
    /// </summary>
    [Flags]
    public enum MemoryAreas
    {
        /// <summary>
        /// Enum.HasFlag(All) returns true for every value, since any value ANDed with zero equals
        /// zero.
        /// </summary>
        All = 0x00000000,
        /// <summary>
        /// For example, Readings | Alarms gives 0x101, and masking that with 0x100 shows Alarms is
        /// included.
        /// </summary>
        Readings = 0x00000001,
        SamplePoints = 0x00000002,
        SiteQuestions =0x00000004,
        EventLog                = 0x00000008,
        CalibrationActivity     = 0x00000010,
        GasBottles              = 0x00000020,
        Routes                  = 0x00000040,
        TemporaryData           = 0x00000080,
        Alarms                  = 0x00000100,
        Technicians             = 0x00000200,
        SystemCounters          = 0x00000400,
        ReadingsWithTWA         = 0x00000800,
        Configurations          = 0x00001000,
        Templates               = 0x00002000,
        ModbusInputRegisters    = 0x00004000,
        ModbusHoldingRegisters  = 0x00008000
    }
}
