/*
 * Holds one configuration entry: type and id bytes, an optional index and an untyped value.
 */
using System;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public class Configuration
    {
        public Byte Type { get; set; }
        public Byte Id { get; set; }
        public Byte? Index { get; set; }
        public object Value { get; set; }
    }
}
