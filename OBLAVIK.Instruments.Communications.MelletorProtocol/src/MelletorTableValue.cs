/*
 * Reads and writes a table reply: a header describing the columns, record size and record counts,
 * followed by data rows handled by the base class. Reading a table stores its layout in
 * MelletorTableCache under its QueryIdentifier, so later RecordData replies that carry only rows
 * can be parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public class MelletorTableValue : MelletorTableDataRows
    {
        public Int32 QueryIdentifier { get; set; }

        /// <summary>
        /// Random is not thread-safe, so the constructor draws from this shared instance under a
        /// lock.
        /// </summary>
        private static readonly Random IdentifierSource = new Random();

        public MelletorTableValue()
        {
            // The random identifier is used as the key in MelletorTableCache, so two tables that get
            // the same value overwrite each other's cached layout.
            lock (IdentifierSource)
                QueryIdentifier = IdentifierSource.Next();
            Rows = new List<List<object>>();
        }

        public MelletorTableValue(BinaryReader br)
        {
            // The field order is: 4-byte id, 1-byte column count, column descriptors, 2-byte
            // record size, 4-byte total, 2-byte per-request maximum, then the rows. The cache is
            // filled only after the rows are read.
            QueryIdentifier = br.ReadInt32();
            byte properties = br.ReadByte();
            Properties = new List<MelletorPropertyType>(properties);
            for (byte i = 0; i < properties; ++i)
                Properties.Add(new MelletorPropertyType(br));
            RecordSize = br.ReadUInt16();
            TotalRecordsExpected = br.ReadUInt32();
            MaximumRecordsPerRequest = br.ReadUInt16();
            Rows = ReadDataRows(br);
            MelletorTableCache.Add(QueryIdentifier, RecordSize, MaximumRecordsPerRequest, Properties);
        }

        public override int Size
        {
            get {
                // 13 is the size of the table header.
                int length = 13;
                foreach (MelletorPropertyType i in Properties)
                    length += i.TypeSize;
                return length + base.Size;
            }
        }

        public UInt32 TotalRecordsExpected { get; set; }

        public int Write(BinaryWriter bw)
        {
            // The 13 is the fixed header fields: 4 + 1 + 2 + 4 + 2.
            int size = 13;
            bw.Write(QueryIdentifier);
            bw.Write((byte)Properties.Count);
            foreach (MelletorPropertyType i in Properties)
                size+=i.Write(bw);
            bw.Write(RecordSize);
            bw.Write(TotalRecordsExpected);
            // The maximum fits the records into 1000 bytes after the header, so a 53-byte header
            // with 20-byte records gives (1000 - 53) / 20 = 47. It is set before WriteData, which
            // caps the rows written at this value. RecordSize must be non-zero.
            MaximumRecordsPerRequest = (ushort)( (1000 - size)/RecordSize );
            bw.Write(MaximumRecordsPerRequest);
            WriteData(bw);
            return (size+(RecordSize*Rows.Count));
        }
    }
}
