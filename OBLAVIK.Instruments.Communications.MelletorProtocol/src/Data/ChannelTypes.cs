namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    /// <summary>
    /// Channel codes as the instrument reports them; the numbers follow MelletorInputChannel.ChannelNames
    /// (gas n, its Peak variant 0x800 + n and Min variant 0x1000 + n). The codes of N2 to
    /// AnemometerFlow (13 to 20) are not given there and are chosen.
    /// </summary>
    public enum ChannelTypes
    {
        CH4 = 1,
        CO2 = 2,
        O2 = 3,
        CO = 4,
        H2S = 5,
        Cl2 = 6,
        N2O = 7,
        NO2 = 8,
        NH3 = 9,
        H2 = 10,
        HCN = 11,
        SO2 = 12,
        N2 = 13,
        Balance = 14,
        ResN2 = 15,
        H2_Indicator = 16,
        TBC = 17,
        TemperatureProbe1 = 18,
        TempProbe1 = TemperatureProbe1,
        TemperatureProbe2 = 19,
        TempProbe2 = TemperatureProbe2,
        AnemometerFlow = 20,
        FlowVolume = 120,
        Low_Flow = 121,
        FlowVelocity = 122,
        Power = 130,
        Latitude = 200,
        Longitude = 201,
        Altitude = 202,
        Distance = 208,
        Depth = 209,
        Power_Initial = 8322,
        SP_Adjusted = 16488,
        Power_Adjusted = 16514,
        Reference = 32768,
        BenchTemperature = 32769,
        GasPressure = 32770
    }

    /// <summary>
    /// Channel codes of the measured conditions that readings are calibrated against.
    /// </summary>
    public enum ChannelCalibrationTypes
    {
        rH = 80,
        pH = 81,
        Barometric_Pressure = 99,
        Relative_pressure = 100,
        System_pressure = 102,
        Differential_pressure = 103,
        Static_pressure = 104,
        Gas_temperature = 110,
        CalcValueA = 8295
    }

    /// <summary>
    /// Gas codes of the instrument's gas mixes; MelletorChannelTypes maps them to channel codes.
    /// The codes are chosen: the gases follow their channel codes, and Balance_or_CO2 takes 0.
    /// </summary>
    public enum MelletorGasTypes
    {
        Balance_or_CO2 = 0,
        CH4 = 1,
        CO2 = 2,
        O2 = 3,
        CO = 4,
        H2S = 5,
        Cl2 = 6,
        N2O = 7,
        NO2 = 8,
        NH3 = 9,
        H2 = 10,
        HCN = 11,
        SO2 = 12
    }
}
