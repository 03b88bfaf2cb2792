/*
 * One numeric value on a reading. Every field except Id and ReadingId is nullable, so a row may
 * carry only some of channel, device channel, value type, value and status.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class ReadingValues
    {
        public long Id { get; set; }
        public long ReadingId { get; set; }
        public int? ChannelId { get; set; }
        public byte? ValueType { get; set; }
        public float? Value { get; set; }
        /// <summary>
        /// ValueStatus is the byte key paired by name with ValueStatusNavigation, which holds the
        /// related ChannelValueStatus object.
        /// </summary>
        public byte? ValueStatus { get; set; }
        public int? DeviceChannelId { get; set; }

        public virtual ReadingMaster Reading { get; set; }
        public virtual ChannelValueStatus ValueStatusNavigation { get; set; }
    }
}
