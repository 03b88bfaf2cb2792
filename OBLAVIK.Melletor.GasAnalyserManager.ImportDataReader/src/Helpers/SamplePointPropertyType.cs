using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers
{
    /// <summary>
    /// Property type ids by the names the LSGAM import uses; the values are those of 013's SamplePointProperty,
    /// which SamplePoint.QuestionList and ChannelAlarmList read.
    /// </summary>
    public enum SamplePointPropertyType
    {
        PumpRunTime = SamplePointProperty.PumpRunTime,
        Type = SamplePointProperty.SamplePointType,
        Info = SamplePointProperty.DescriptionPhraseId,
        FlowDeviceId = SamplePointProperty.FlowDeviceType,
        Latitude = SamplePointProperty.Latitude,
        Longitude = SamplePointProperty.Longitude,
        PipeDiameter = SamplePointProperty.PipeDiameter,
        OrificeDiameter = SamplePointProperty.OrificeDiameter,
        SystemPressure = SamplePointProperty.ReadSystemPressure,
        Alarms = SamplePointProperty.SupportsAlarms,
        Questions = SamplePointProperty.Questions
    }

    /// <summary>
    /// Property data type ids by the names the LSGAM import uses; the values are those of 013's PropertyDataType.
    /// </summary>
    public enum SamplePointPropertyDataTypes
    {
        Integer = PropertyDataType.Integer,
        Time = PropertyDataType.Integer,
        Decimal = PropertyDataType.Float,
        Boolean = PropertyDataType.Flag,
        String = PropertyDataType.Text,
        JSON = PropertyDataType.Alarm,
        Questions = PropertyDataType.Question
    }
}
