namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    /// <summary>
    /// The value type stored with a reading value that the service calculates itself rather than
    /// receives from an instrument.
    /// </summary>
    public enum EVFTransmission : byte
    {
        NotTransmitted
    }
}
