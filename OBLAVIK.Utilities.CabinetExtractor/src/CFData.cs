using System.IO;
using System.IO.Compression;

namespace OBLAVIK.Utilities.CabinetExtractor
{
	public class CFData
	{
		uint csum; //checksum of the cdata and ab fields, if 0 it is unused.
		ushort cbData; //The number of compressed bytes in this block.
		ushort cbUncomp; // The number of uncomressed bytes in this block.
		byte[] abReserve; // Size(hfc.cbCFData), Reserved for future use
		byte[] ab; // Size(cbData), Compressed data.

		/// <summary>
		/// Field order must match the on-disk layout; reservedSize comes from the header's
		/// per-block reserve.
		/// </summary>
		public CFData(BinaryReader br, byte reservedSize)
		{
			csum = br.ReadUInt32();
			cbData = br.ReadUInt16();
			cbUncomp = br.ReadUInt16();
			abReserve = br.ReadBytes((int)reservedSize);
			ab = br.ReadBytes((int)cbData);
		}

		public byte[] Decompress()
		{
			using (MemoryStream ms = new MemoryStream(ab))
			{
				var buf = new byte[(int)cbUncomp];
				var bytes = new byte[2];
				// Skips the two-byte block prefix that precedes the raw deflate stream, which
				// DeflateStream cannot read.
				ms.Read(bytes, 0, 2);
				var deflate = new DeflateStream(ms, CompressionMode.Decompress);
				int total = 0;
				int read;
				// Loops because one Read may return fewer bytes; stops early on end of stream,
				// leaving the tail of buf zeroed.
				while (total < cbUncomp && (read = deflate.Read(buf, total, cbUncomp - total)) > 0)
					total += read;
				return buf;
			}
		}
	}
}
