/*
 * Extends a channel with an output type and a channel code, reading a seven-item property record
 * and writing a six-item list.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public class MelletorOutputChannel : MelletorChannel
    {
        public MelletorOutputChannel() : base() { }

        public MelletorOutputChannel(List<MelletorPropertyValue> record)
            : base(record)
        {
            // The base constructor has already set UoMId from position 3. Here position 3 is read
            // again as the output type, and UoMId is overwritten from position 4. Flags is unboxed
            // as a byte and widened.
            this.OutputChannelType = (OutputChannelTypes)(byte)record[3].Value;
            this.UoMId = (byte)record[4].Value;
            this.Flags = (byte)record[5].Value;
            this.ChannelCode = (ushort)record[6].Value;
        }

        public OutputChannelTypes OutputChannelType { get; set; }

        public ushort ChannelCode { get; set; }


        /// <summary>
        /// Type, Flags and ChannelCode are appended after the base three, so Flags lands at
        /// position 4, where the constructor reads UoMId.
        /// </summary>
        public override List<MelletorPropertyValue> ToPropertyList()
        {
            var result = base.ToPropertyList();
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, (byte)this.OutputChannelType));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U16, this.Flags));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U16, this.ChannelCode));
            return result;
        }
    }
}
