namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers
{
    /// <summary>
    /// Property type ids by the names the LSGAM import uses; the values are those of PropertyTypes.
    /// </summary>
    public enum SamplePointPropertyType
    {
        PumpRunTime = PropertyTypes.PumpRunTime,
        Type = PropertyTypes.SamplePointType,
        Info = PropertyTypes.Description,
        FlowDeviceId = PropertyTypes.FlowDeviceType,
        Latitude = PropertyTypes.Latitude,
        Longitude = PropertyTypes.Longitude,
        PipeDiameter = PropertyTypes.PipeDiameter,
        OrificeDiameter = PropertyTypes.OrificeDiameter,
        SystemPressure = PropertyTypes.ReadSystemPressureLast,
        Alarms = PropertyTypes.SupportsAlarms,
        Questions = PropertyTypes.Questions
    }

    /// <summary>
    /// Property data type ids by the names the LSGAM import uses; the values are those of PropertyDataTypes.
    /// </summary>
    public enum SamplePointPropertyDataTypes
    {
        Integer = PropertyDataTypes.Integer,
        Time = PropertyDataTypes.Integer,
        Decimal = PropertyDataTypes.FloatingPoint,
        Boolean = PropertyDataTypes.Flag,
        String = PropertyDataTypes.String,
        JSON = PropertyDataTypes.Alarm,
        Questions = PropertyDataTypes.Question
    }
}
