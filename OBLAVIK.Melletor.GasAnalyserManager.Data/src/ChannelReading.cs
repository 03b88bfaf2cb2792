/*
 * Holds one channel's values keyed by reading type, so each reading type appears at most once in a
 * channel reading.
 */
using System.Collections.Generic;
using System.Text;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ChannelReading
    {
        public int Id { get; set; }
        public Dictionary<ChannelReadingTypes, ChannelValue> Values { get; set; }

        public ChannelReading()
        {
            Values = new Dictionary<ChannelReadingTypes, ChannelValue>();
        }

        /// <summary>
        /// Writes one line per entry: for example, Id 4 holding 2.5 gives
        /// "4:&lt;type&gt;=2.5(&lt;status&gt;)" followed by a newline.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var value in Values)
                sb.AppendFormat("{0}:{1}={2}\n", Id, value.Key, value.Value);
            return sb.ToString();
        }
    }
}
