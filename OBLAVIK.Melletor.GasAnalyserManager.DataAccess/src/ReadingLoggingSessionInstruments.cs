/*
 * Link row that joins one logging session to one instrument. It has no Id of its own, so SessionId
 * and InstrumentId together identify it.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class ReadingLoggingSessionInstruments
    {
        public long SessionId { get; set; }
        public int InstrumentId { get; set; }

        public virtual Instruments Instrument { get; set; }
        public virtual ReadingLoggingSession Session { get; set; }
    }
}
