/*
 * Holds one value of a reading, linked to that reading by ReadingId and to a channel or device
 * channel.
 */
using Newtonsoft.Json;
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingValue
    {
        public long Id { get; set; }
        public long ReadingId { get; set; }
        public int? ChannelId { get; set; }
        public int? DeviceChannelId { get; set; }
        public ChannelReadingTypes ValueType { get; set; }
        /// <summary>
        /// Json.NET records type names for Value, so an object stored here is read back as its own
        /// class.
        /// </summary>
        [JsonProperty(TypeNameHandling = TypeNameHandling.All)]
        public object Value { get; set; }
        public ReadingProperty Property { get; set; }

        public override string ToString()
        {
            // Formats as the value type and the value joined by a colon, such as "<type>:12.5".
            return string.Format("{0}:{1}", ValueType, Value);
        }
    }
}
