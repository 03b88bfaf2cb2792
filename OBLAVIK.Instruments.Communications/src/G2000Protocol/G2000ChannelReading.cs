/*
 * Holds one channel's readings, keyed by read mode, under the channel's byte Id.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    public class G2000ChannelReading
    {
        public byte Id { get; internal set; }

        public Dictionary<ChannelReadModes, G2000Reading> Values { get; set; }
    }
}
