using System;
using System.IO;

namespace OBLAVIK.Utilities.CabinetExtractor
{
	/// <summary>
	/// Describes the flags with in the optional data in a <see cref="CFHeader"/>
	/// </summary> 
	[Flags]
	public enum OptionalDataFlags
	{
		/// <summary>
		/// The cabinet has a predecessor cabinet file.  The <see cref="CFHeader.previousCabinetFile"/> and <see cref="CFHeader.previousDisk"/> fields are valid.
		/// </summary>
		Previous = 0x0001,
		/// <summary>
		/// The cabinet has a successor cabinets.  The <see cref="CFHeader.nextCabinetFile"/> and <see cref="CFHeader.nextDisk"/> fields are valid.
		/// </summary>
		Next = 0x0002,
		/// <summary>
		/// The cabinet has optional data.
		/// </summary>
		Reserved = 0x0004,
	}

	/// <summary>
	/// Parses the cabinet header in on-disk order; each optional section is present only when its
	/// flag is set, so reading order matters.
	/// </summary>
	public class CFHeader
	{
		// MAX_PATH (255) is defined in fdi.h
		
		byte[] signature;	/* cabinet signature */
		uint  reserved1;		/* reserved */
		uint  cbCabinet;		/* size of this cabinet file in bytes */
		uint  reserved2;		/* reserved */
		uint  coffFiles;		/* offset of the first CFFILE entry */
		uint  reserved3;		/* reserved */
		byte  versionMinor;		/* cabinet file format version, minor */
		byte  versionMajor;		/* cabinet file format version, major */
		ushort cFolders;		/* number of CFFOLDER entries in this cabinet */
		ushort cFiles;		/* number of CFFILE entries in this cabinet */
		ushort flags;		/* cabinet file option indicators */
		ushort setID;		/* must be the same for all cabinets in a set */
		ushort iCabinet;	/* number of this cabinet file in a set */

		ushort    cbCFHeader;		/* (optional) size of per-cabinet reserved area */
		byte    cbCFFolder;		/* (optional) size of per-folder reserved area */
		byte    cbCFData;		/* (optional) size of per-datablock reserved area */
		byte[] abReserve;      /* (optional) per-cabinet reserved area */

		string previousCabinetFile;      // name of previous cabinet file
		string previousDisk;     // name of previous disk 
		string nextCabinetFile;      // name of next cabinet file
		string nextDisk;     // name of next disk 

		public OptionalDataFlags OptionalFlags;

		public int FolderCount { get { return cFolders; } }
		public uint FilesOffset { get { return coffFiles; } }
		public ushort FileCount { get { return cFiles; } }
		public byte ReserveDataSize { get { return cbCFData; } }
		/// <summary>
		/// Only checks the four-byte signature; a stream shorter than four bytes gives false rather
		/// than throwing.
		/// </summary>
		public bool IsValid { get { return signature.Length == 4 && (signature[0] == 'M' && signature[1] == 'S' && signature[2] == 'C' && signature[3] == 'F'); } }
		
		public CFHeader(BinaryReader br)
		{
			signature = br.ReadBytes(4);
			reserved1 = br.ReadUInt32();
			cbCabinet = br.ReadUInt32();
			reserved2 = br.ReadUInt32();
			coffFiles = br.ReadUInt32();
			reserved3 = br.ReadUInt32();
			// Major is read before minor, opposite to the field declaration order.
			versionMajor = br.ReadByte();
			versionMinor = br.ReadByte();
			cFolders = br.ReadUInt16();
			cFiles = br.ReadUInt16();
			flags = br.ReadUInt16();
			OptionalFlags = (OptionalDataFlags)flags;
			setID = br.ReadUInt16();
			iCabinet = br.ReadUInt16();

			// Without the Reserved flag the three reserve sizes stay zero, so no reserved bytes
			// are skipped anywhere.
			if ((OptionalFlags & OptionalDataFlags.Reserved) == OptionalDataFlags.Reserved)
			{
				cbCFHeader = br.ReadUInt16();
				cbCFFolder = br.ReadByte();
				cbCFData = br.ReadByte();
			}

			// Must follow the size fields above, since cbCFHeader gives this area's length.
			if ((OptionalFlags & OptionalDataFlags.Reserved) == OptionalDataFlags.Reserved)
			{
				abReserve = br.ReadBytes(cbCFHeader);
			}

			// Previous names precede Next names on disk; swapping these blocks would misread both.
			// Each string stops at a null byte or 255 bytes.
			if ((OptionalFlags & OptionalDataFlags.Previous) == OptionalDataFlags.Previous)
			{
				previousCabinetFile = br.ReadAnsiString(255);
				previousDisk = br.ReadAnsiString(255);
			}

			if ((OptionalFlags & OptionalDataFlags.Next) == OptionalDataFlags.Next)
			{
				nextCabinetFile = br.ReadAnsiString(255);
				nextDisk = br.ReadAnsiString(255);
			}
		}		
	}
}
