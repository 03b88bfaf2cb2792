/*
 * Pairs a numeric reading with its status; ToString gives the number followed by the status in
 * brackets, such as "2.5(<status>)".
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ChannelValue
    {
        public double Number { get; set; }
        public ReadingStatus Status { get; set; }

        public override string ToString()
        {
            return string.Format("{0}({1})", Number, Status);
        }
    }
}
