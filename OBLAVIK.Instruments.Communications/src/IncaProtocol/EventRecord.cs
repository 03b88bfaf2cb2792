/*
 * Holds one event-log entry: its ID, event code, time stamp and any raw data bytes that came with
 * it.
 */
using System;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    internal class EventRecord
    {
        public EventRecord()
        {
        }

        public ushort Id { get; set; }
        public byte EventCode { get; set; }
        public DateTime Time { get; set; }
        public byte[] Data { get; set; }
    }

    
}
