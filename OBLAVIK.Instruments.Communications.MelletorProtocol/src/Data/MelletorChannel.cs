/*
 * Holds one channel's settings and converts between them and an ordered list of
 * MelletorPropertyValue items, reading by position and writing a shorter list back.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public class MelletorChannel
    {
        public const byte DirectionIn = 0;
        public const byte DirectionOut = 1;

        public byte Index { get; set; }
        public ushort ChannelType { get; set; }
        public byte ModuleId { get; set; }
        public byte ChannelIndex { get; set; }
        public byte UoMId { get; set; }
        public byte InternalChannelNumber { get; set; }

        public ushort Flags { get; set; }

        public MelletorChannel() { }

        /// <summary>
        /// Positions 0 to 3 are unboxed as byte, so each Value must hold a boxed byte or the cast
        /// throws InvalidCastException.
        /// </summary>
        public MelletorChannel(List<MelletorPropertyValue> record)
        {
            this.Index = (byte)record[0].Value;
            this.ModuleId = (byte)record[1].Value;
            this.ChannelIndex = (byte)record[2].Value;
            this.UoMId = (byte)record[3].Value;
        }

        /// <summary>
        /// Only Index, ModuleId and ChannelIndex are emitted as U8 values; UoMId, ChannelType,
        /// InternalChannelNumber and Flags are left out.
        /// </summary>
        public virtual List<MelletorPropertyValue> ToPropertyList()
        {
            return new List<MelletorPropertyValue> {
                new MelletorPropertyValue(MelletorDataTypes.U8, this.Index),
                new MelletorPropertyValue(MelletorDataTypes.U8, this.ModuleId),
                new MelletorPropertyValue(MelletorDataTypes.U8, this.ChannelIndex)
            };
        }
    }
}
