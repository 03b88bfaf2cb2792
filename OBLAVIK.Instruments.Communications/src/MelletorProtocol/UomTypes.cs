using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// Unit codes as the Melletor numbers them (the DeviceId that CreateNativeUnits gives each unit).
    /// </summary>
    public enum UomTypes
    {
        NotApplicable = 0, Raw = 1, Volt = 2, Percent = 3, Ppm = 4, Ppb = 5, Lmh = 6, Celsius = 7,
        Fahrenheit = 8, Kelvin = 9, Millimetre = 10, Inch = 11, Metre = 12, Feet = 13, CubicMetresPerHour = 14,
        Seconds = 15, MilliBar = 16, ThousandBtuPerHour = 17, MegaWatt = 18, KiloWatt = 19, Degree = 20,
        MetresPerSecond = 22, LitresPerHour = 23, InchesOfMercury = 24, InchesOfWater = 25, Scfm = 26,
        Ppata = 27, KiloPascal = 28, Atmosphere = 29, FeetOfSeaWater = 30, MetresOfSeaWater = 31, Psi = 32,
        CubicFeetPerSecond = 33, MilliBarBarometric = 34, InchesOfMercuryBarometric = 35
    }

    public static class UomTypesMap
    {
        /// <summary>A code the enum does not name gives NotApplicable.</summary>
        public static UomTypes Translate(int code)
        {
            return System.Enum.IsDefined(typeof(UomTypes), code) ? (UomTypes)code : UomTypes.NotApplicable;
        }
    }

    /// <summary>
    /// A unit as a live reading refers to it: its code and symbol. A unit of the units list
    /// converts to it.
    /// </summary>
    public class UnitOfMeasurement
    {
        public int Id { get; set; }
        public UomTypes UomType { get; set; }
        public string Symbol { get; set; }
        public int? DeviceId { get; set; }

        /// <summary>The unit that stands for a unit code.</summary>
        public static UnitOfMeasurement GetByUomType(UomTypes uomType)
        {
            return new UnitOfMeasurement { UomType = uomType, DeviceId = (int)uomType, Symbol = uomType.ToString() };
        }

        public static implicit operator UnitOfMeasurement(Unit unit)
        {
            if (unit == null)
                return null;
            return new UnitOfMeasurement
            {
                Id = unit.Id,
                DeviceId = unit.DeviceId,
                UomType = UomTypesMap.Translate(unit.DeviceId ?? 0),
                Symbol = unit.ToString()
            };
        }
    }
}
