/*
 * Holds one logged value in a data log, tied to a channel or device channel and to the instrument
 * that produced it.
 */
using Newtonsoft.Json;
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class DataLogValue
    {
        public int DataLogId { get; set; }
        public int? ChannelId { get; set; }
        public int? DeviceChannelId { get; set; }
        public ChannelReadingTypes ValueType { get; set; }
        /// <summary>
        /// Json.NET writes type names for Value, so an object stored here can be rebuilt as its own
        /// class when read back.
        /// </summary>
        [JsonProperty(TypeNameHandling = TypeNameHandling.All)]
        public object Value { get; set; }
        public ReadingProperty Property { get; set; }
        public int Instrumentid { get; set; }
        public string InstrumentSerialNumber { get; set; }
    }
}
