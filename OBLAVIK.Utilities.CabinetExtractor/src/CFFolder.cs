/*
 * Reads a cabinet folder entry, then its data blocks: ReadDataBlocks seeks to CoffCabStart and
 * parses CCFData blocks back to back, and the stream overload writes each block's decompressed
 * bytes in order, joining the folder's contents.
 */
using System.Collections.Generic;
using System.IO;

namespace OBLAVIK.Utilities.CabinetExtractor
{
	public class CFFolder
	{
		public List<CFData> DataBlocks { get; set; }

		public uint CoffCabStart;
		public ushort CCFData;
		public ushort CompressionType;
		public byte[] Reserved;


		public CFFolder(BinaryReader br)
		{
			CoffCabStart = br.ReadUInt32();
			CCFData = br.ReadUInt16();
			CompressionType = br.ReadUInt16();
		}

		internal void ReadDataBlocks(BinaryReader br, byte reserveDataSize)
		{
			DataBlocks = new List<CFData>(CCFData);

			// This moves the shared reader away from where the caller left it, so any later reads
			// must seek again.
			br.BaseStream.Seek(CoffCabStart, SeekOrigin.Begin);
			for (int i = 0; i < CCFData; i++)
			{
				var d = new CFData(br, reserveDataSize);
				DataBlocks.Add(d);
				d.Decompress();
			}
		}

		internal void ReadDataBlocks(BinaryReader br, byte reserveDataSize, Stream outputStream)
		{
			DataBlocks = new List<CFData>(CCFData);

			br.BaseStream.Seek(CoffCabStart, SeekOrigin.Begin);
			for (int i = 0; i < CCFData; i++)
			{
				var d = new CFData(br, reserveDataSize);
				DataBlocks.Add(d);
				var decompressedData = d.Decompress();
				outputStream.Write(decompressedData, 0, decompressedData.Length);
			}
		}
	}
}
