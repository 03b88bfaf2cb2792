/*
 * Enumerations for values that modules report or accept. They cover battery results and status,
 * channel status, device, hardware and module types, linearisation modes, output types, reading
 * modes and flags, and self-test status. Members carry explicit numbers, which are what count when
 * values are cast to and from raw bytes.
 */
using System;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Success is 1 and Error is 0, so an unset BatteryResult reads as Error.
    /// </summary>
    public enum BatteryResult : int
    {
        Success = 1,
        Error = 0
    }

    public enum BatteryStatus : int
    {
        Unknown = 0,
        ChargingTrickle = 3,
        ChargingFull = 4,
        Fault = 0x80
    }

    public enum CDFlag : int
    {
        Discharge = 0,
        Charge = 1
    }

    [Flags]
    public enum Capabilities : int
    {
        DataLogging = 0x01,
        EventLog = 0x02
    }

    public enum ChnStat : int
    {
        Ok = 0,
        UnderRange = 1,
        Bottomed = 2,
        OverRange = 3,
        Topped = 4,
        Error = 5,
        NotConfigured = 6,
        ConfigurationError = 7
    }

    public enum DeviceTypeCode : int
    {
        Input = 0x00,
        Output = 0x80,
        Module = 0xf0
    }

    public enum HWType : int
    {
        IRBench = 0,
        ChemicalCell = 1,
        Pressure = 2,
        Battery = 3,
        Type4 = 4,
        Type5 = 5,
        Type6 = 6,
        Type7 = 7,
        Unknown = 8
    }

    public enum InfoPageType : int
    {
        Common = 0,
        A5F = 1,
        IRBench = 2,
        FlowFail = 3
    }

    /// <summary>
    /// CalibrationRecord casts this from one byte, which gives 0 to 255, so NotSet (-1) never comes
    /// from a reply.
    /// </summary>
    public enum LinMode : int
    {
        NotSet = -1,
        None = 0,
        ScaleAndOffset = 1,
        SimpleTable = 2,
        Table = 3,
        Steinhart = 4,
        SteinhartR2 = 5,
        AnemoVolFlow = 6,
        Series5ACellCalc = 7,
        FlowFromPressure = 8,
        Power = 9,
        Energy = 10,
        PeakValue = 11,
        MinValue = 12,
        TwoZoneScaleAndOffset = 13,
        SimpleBalance = 14,
        ResidualN2 = 15,
        FlowDevice = 16,
        Series5ACellCalcAux = 17,
        BatteryPercent = 18,
        BatteryPercent3D = 19,
        Ch4AdjBal = 20
    }

    public enum ModuleStatus : byte
    {
        OK = 0,
        Busy = 1,
        NotConfigured = 2,
        BootloaderMode = 3,
        Julio = 8,
        Unknown = 0xff
    }

    /// <summary>
    /// The high nibble groups families: 0x0_ IR benches, 0x1_ cells, 0x2_ pressure, 0x3_ probes,
    /// and 0x4_ outputs and battery.
    /// </summary>
    public enum ModuleType : int
    {
        Unknown = 0,
        IRBenchDualPyro = 1,
        IRBenchTriplePyro = 2,
        IRBenchDualPyro_2slots = 3,
        IRBenchTriplePyro_2slots = 4,
        IRBenchDualPyro_3slots = 5,
        IRBenchTriplePyro_3slots = 6,
        O2Cell = 0x10,
        S4Cell = 0x11,
        S5Cell = 0x12,
        S7Cell = 0x13,
        GA_Pressure_NoLowFlow = 0x20,
        GA_Pressure_With_LowFlow = 0x21,
        GEM_Pressure_NoLowFlow = 0x22,
        GEM_Pressure_With_Low_Flow = 0x23,
        ModuleType36 = 0x24,
        Probe_Combination = 0x30,
        Probe_DualTemp = 0x31,
        Probe_SingleTemp = 0x32,
        Probe_RelativeHumidity = 0x33,
        Probe_Anemometer = 0x34,
        Probe_PH = 0x35,
        Pump = 0x40,
        Battery = 0x41,
        Solenoid = 0x42,
        Relay = 0x43,
        M_4_20mA = 0x44
    }

    public enum OutputType : int
    {
        Pump = 0,
        Solenoid = 1,
        Relay = 2,
        M_4_20mA = 3
    }

    public enum ReadingMode : int
    {
        Normal = 0,
        Pause = 1,
        Stop = 2
    }

    /// <summary>
    /// One bit per reading field, so several can be asked for at once, e.g. Status | ADC = 0x11.
    /// </summary>
    [Flags]
    public enum ReadingType : int
    {
        Status = 0x01,
        LinU = 0x02,
        LinF = 0x04,
        LinA = 0x08,
        ADC = 0x10,
        FilteredADC = 0x20,
        Min = 0x40,
        Max = 0x80
    }

    /// <summary>
    /// Despite the Flags mark, these are whole states: CompletedErrors (3) equals InProgress |
    /// CompletedWarnings, so compare with == rather than HasFlag.
    /// </summary>
    [Flags]
    public enum SelfTestStatus : byte
    {
        CompletedOK = 0,
        InProgress = 1,
        CompletedWarnings = 2,
        CompletedErrors = 3,
        NotDone = 7
    }

    public enum TriggerType : int
    {
        Individual = 0,
        Sequence = 1
    }
}
