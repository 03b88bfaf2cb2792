/*
 * Holds one Wi-Fi node as a four-item positional record. The constructor reads SSID, MAC, RCPI and
 * Mode from indexes 0 to 3, and ToPropertyList writes them back in that order, with the MAC as an
 * Array item.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    // ReSharper disable InconsistentNaming
    public class WiFiNode
    {
        public string SSID { get; set; }
        public byte[] MAC { get; set; }

        public byte RCPI { get; set; }

        public byte Mode { get; set; }

        /// <summary>
        /// Each cast unboxes, so item 1 must be a byte[] and items 2 and 3 boxed bytes, or
        /// InvalidCastException is thrown.
        /// </summary>
        public WiFiNode(List<MelletorPropertyValue> record)
        {
            SSID = (string)record[0].Value;
            MAC = (byte[])record[1].Value;
            RCPI = (byte)record[2].Value;
            Mode = (byte)record[3].Value;
        }

        public WiFiNode()
        {}

        public IList<MelletorPropertyValue> ToPropertyList()
        {
            return new List<MelletorPropertyValue> {
                new MelletorPropertyValue(MelletorDataTypes.LengthPrefixedString, SSID),
                new MelletorPropertyValue(MelletorDataTypes.Array, MAC),
                new MelletorPropertyValue(MelletorDataTypes.U8, RCPI),
                new MelletorPropertyValue(MelletorDataTypes.U8, Mode)
            };
        }
    }
    // ReSharper restore InconsistentNaming
}
