/*
 * Describes a serialised event log as a list of event entries, each with an id, a raw Unix
 * timestamp, an event code and a data string. Time converts the timestamp into a DateTime, and
 * RawData converts the data string into bytes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol
{
    [DataContract(Name="event", Namespace = "")]
    public class EventItem
    {
        [DataMember(Name = "ID", Order = 0)]
        public uint ID { get; set; }
        [DataMember(Name = "TimeStamp", Order = 1)]
        internal long TimeStamp { get; set; }
        [DataMember(Name = "EventID", Order= 2)]
        public uint EventID { get; set; }
        [DataMember(Name = "Data", Order = 3)]
        public string Data { get; set; }

        public System.DateTime Time
        {
            get
            {
                return FromUnixTime(TimeStamp);
            }
        }
        private System.DateTime FromUnixTime(long seconds1970)
        {
            // Counts whole seconds from the Unix epoch with no time-zone kind set. For example,
            // 86400 gives midnight one day after the epoch.
            System.DateTime time1970 = new System.DateTime(1970, 1, 1);
            return time1970.AddSeconds(seconds1970);
        }
        public byte[] RawData 
        { 
            get 
            {
                // Expects hex byte values separated by single spaces, so "0A FF" gives {0x0A,
                // 0xFF}. Each element is parsed on its own into one byte.
                string[] elements = Data.Trim().Split(' ');
                byte[] buffer = new byte[elements.Length];
                int index = 0;
                foreach( var element in elements)
                {
                    buffer[index++] = byte.Parse(element, NumberStyles.HexNumber);
                }
                return buffer;
            } 
        }
    }

    [CollectionDataContract(Name = "events", Namespace = "")]
    public class G5000EventLog : List<EventItem>
    {
        public G5000EventLog() : base() { }
    }
}
