using System;

namespace OBLAVIK.Utilities.CabinetExtractor
{
	public class CFFile
	{
		public uint cbFile;
		uint uoffFolderStart;
		ushort iFolder;
		ushort date;
		ushort time;
		ushort attribs;

		public String Name;

		public uint UncompressedFileSize { get { return cbFile; } }
		/// <summary>
		/// Gets Offset of the file if the file was contained in an uncompressed file.
		/// </summary>
		public uint OffsetInFolder { get { return uoffFolderStart; } }
		/// <summary>
		/// Gets the folder number in which the file resides.
		/// </summary>
		public ushort Folder { get { return iFolder; } }
		/// <summary>
		/// Gets the last modified date of the file.
		/// </summary>
		public DateTime LastModifiedTime
		{
			get
			{
				// Packed DOS date and time: year from 1980 in bits 9 to 15, month 5 to 8, day 0 to
				// 4; seconds stored halved. Example: date 0x5021 gives 2020-01-01. Invalid packed
				// values make DateTime throw.
				return new DateTime(
					1980 + (date >> 9), date >> 5 & 0xF, date & 0x1F, time >> 11, time >> 5 & 0x3F, (time & 0x1F) * 2);
			}
		}

		/// <summary>
		/// Reads fields in on-disk order; the reader must be positioned at the entry's start.
		/// </summary>
		public CFFile(System.IO.BinaryReader br)
		{
			cbFile = br.ReadUInt32();
			uoffFolderStart = br.ReadUInt32();
			iFolder = br.ReadUInt16();
			date = br.ReadUInt16();
			time = br.ReadUInt16();
			attribs = br.ReadUInt16();
			// Reads a null-terminated name of at most 256 bytes, the cabinet format's limit for
			// file names.
			Name = br.ReadAnsiString(256);
		}
	}
}
