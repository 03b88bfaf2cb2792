/*
 * Serializes a command as a command-id byte, a little-endian UInt16 length, a property-count byte
 * and then each property's own bytes.
 */
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using System;
using System.IO;
using System.Linq;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// A command sent to the Melletor
    /// </summary>
	public class MelletorCommand : MelletorPacket
	{
		public MelletorCommand(byte commandId)
		{
			CommandId = commandId;
		}

        /// <summary>
        /// Gets the bytes to send to the instrument
        /// </summary>
        /// <returns>Byte array of the full command</returns>
        public override byte[] ToBytes()
        {
            var packetSize = 4;

            if (Properties != null)
            {
                foreach (var p in Properties)
                {
                    packetSize += p.Size;
                }
            }

            var bytes = new byte[packetSize];

            var ms     = new MemoryStream(bytes, writable: true);
            var writer = new BinaryWriter(ms);
            
            writer.Write(CommandId);
            // The length counts the count byte plus the property bytes, e.g. properties totalling
            // 6 bytes give packetSize 10 and length 7. With no properties the count byte is
            // skipped and the fourth buffer byte stays zero.
            writer.Write((ushort)(packetSize - 3));

            if (Properties != null && Properties.Count > 0)
            {
                writer.Write((byte)((Properties == null ? 0 : Properties.Count)));
                foreach (var p in Properties)
                {
                    p.Write(writer);
                }
            }

            writer.Close();
            ms.Close();
            return bytes;
        }
    }
}
