using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    /// <summary>
    /// The sample point property type ids that a downloaded reading fills in, by the names of the
    /// reading's own fields; the numbers are 013's SamplePointProperty ids.
    /// </summary>
    public enum SamplePointPropertyIds
    {
        PumpRunTime = SamplePointProperty.PumpRunTime,
        SampleType = SamplePointProperty.SamplePointType,
        Description = SamplePointProperty.DescriptionPhraseId,
        FlowDevice = SamplePointProperty.FlowDeviceType,
        Lattitude = SamplePointProperty.Latitude,
        Longitude = SamplePointProperty.Longitude,
        PipeDiameter = SamplePointProperty.PipeDiameter,
        OrificePlateDiameter = SamplePointProperty.OrificeDiameter,
        RequireSystemPressure = SamplePointProperty.ReadSystemPressure,
        RequireH2S = SamplePointProperty.COwithHighH2S,

        /// <summary>
        /// No 013 id stands for it: the next free one.
        /// </summary>
        ListOfExtPercentages = SamplePointProperty.ReadTemp + 1
    }
}
