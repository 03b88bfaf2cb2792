/*
 * Base for derived readings: holds the reading id and property, and its Calculate returns -1 with
 * Error status unless a subclass overrides it.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Model
{
    public class CalculatedReadingValue
    {
        public long ReadingId { get; set; }
        public ReadingProperty Property { get; set; }

        public virtual ReadingValue Calculate()
        {
            return new ReadingValue()
            {
                ReadingId = ReadingId,
                Property = Property,
                Value = new ChannelValue()
                {
                    Number = -1,
                    Status = ReadingStatus.Error
                }
            };
        }
    }
}
