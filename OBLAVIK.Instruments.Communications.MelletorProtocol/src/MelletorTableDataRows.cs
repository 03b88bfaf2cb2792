using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// This holds table rows decoded against a list of property types. Each row holds one object
    /// per property, in order.
    /// </summary>
    public class MelletorTableDataRows
    {
        /// <summary>
        /// Gets or sets the properties of data in the table.
        /// </summary>
        /// <value>The properties.</value>
        public IList<MelletorPropertyType> Properties { get; set; }
        /// <summary>
        /// Gets or sets the actual data rows.
        /// </summary>
        /// <value>The rows.</value>
        public IList<List<object>> Rows { get; set; }

        public UInt16 MaximumRecordsPerRequest { get; set; }
        
        public Byte ReplyStatus { get; set; }

        public UInt16 RecordSize { get; set; }

        public virtual int Size
        {
            get
            {
                if (Rows != null)
                    return 2 + (Rows.Count * RecordSize);
                return 0;
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="MelletorTableDataRows"/> class creating a class
        /// capable of reading a specified number of records with the specified properties taken from the BinaryReader.
        /// </summary>
        /// <param name="recordSize">The size of each record in bytes.</param>
        /// <param name="properties">The properties  of each entry in the row.</param>
        /// <param name="br">The BinaryReader from which to read the data.</param>
        public MelletorTableDataRows(UInt16 recordSize, IList<MelletorPropertyType> properties,  BinaryReader br)
        {
            RecordSize = recordSize;
            Properties = properties;
            Rows = ReadDataRows(br);
        }

        public MelletorTableDataRows(BinaryReader br, Int32? queryIdentifier)
        {
            // A null identifier falls back to key 0. An identifier that was never cached throws
            // KeyNotFoundException.
            RecordSize = MelletorTableCache.RecordSize[queryIdentifier.GetValueOrDefault()];
            Properties = MelletorTableCache.Properties[queryIdentifier.GetValueOrDefault()];
            Rows = ReadDataRows(br);
        }

        public MelletorTableDataRows()
        {
        }

        public MelletorTableDataRows(BinaryReader br)
        {
        }

        public MelletorTableDataRows(int recordSize, IList<MelletorPropertyType> properties)
        {
            RecordSize = (UInt16)recordSize;
            Properties = properties;
            Rows = new List<List<object>>();
        }


        protected List<List<object>> ReadDataRows(BinaryReader br)
        {
            // The record count is a UInt16 prefix. Each column is read using its property type
            // with no leading type byte.
            UInt16 recordsRead = br.ReadUInt16();
            List<List<object>> list = new List<List<object>>(recordsRead);
            int columnsPerRow = Properties.Count;
            for (int r = 0; r < recordsRead; r++)
            {
                var row = new List<object>();
                for (var p = 0; p < columnsPerRow; p++)
                {
                    var t = MelletorPropertyValue.ReadValue(Properties[p].DataType, br);
                    row.Add(t);
                }
                list.Add(row);

            }
            return list;
        }

        internal void Write(int recordSize, IList<MelletorPropertyType> properties, BinaryWriter bw)
        {
            // At most MaximumRecordsPerRequest rows are sent. When it is 0, no rows are sent.
            UInt16 records = (Rows.Count > MaximumRecordsPerRequest) ? MaximumRecordsPerRequest : (UInt16)Rows.Count;
            bw.Write(records);
            int index = 0;
            while (records-- > 0)
            {
                var row = Rows[index++];
                // bytesWritten is computed here but never read afterwards.
                int bytesWritten = recordSize;
                for (int i = 0; i < properties.Count; i++)
                {
                    bytesWritten -= MelletorPropertyValue.Write(bw, properties[i].DataType, row[i]);
                    
                }
            }
            bw.Flush();
        }

        public void WriteData(BinaryWriter bw)
        {
            Write(RecordSize, Properties, bw);
        }

        public Int32 IndexOf(String name)
        {
            for (int i = 0; i < Properties.Count; ++i)
                if (Properties[i].Name == name)
                    return i;
            return -1;
        }

        /// <summary>
        /// The sum is kept in a UInt16, so a total over 65535 wraps around silently.
        /// </summary>
        public int CalculateRecordSize()
        {
            UInt16 size = 0;
            foreach(MelletorPropertyType p in Properties)
                size += p.Size;
            this.RecordSize = size;
            return size;
        }
    }

    /// <summary>
    /// This is process-wide shared state keyed by query identifier, written by the queries of
    /// every connected instrument at once, so its dictionaries are concurrent ones. Entries are
    /// only ever added or overwritten.
    /// </summary>
    public static class MelletorTableCache
    {
        public static ConcurrentDictionary<int, UInt16> RecordSize = new ConcurrentDictionary<int, ushort>();
        public static ConcurrentDictionary<int, UInt16> MaximumRecordsPerRequest = new ConcurrentDictionary<int, ushort>();
        public static ConcurrentDictionary<int, IList<MelletorPropertyType>> Properties = new ConcurrentDictionary<int, IList<MelletorPropertyType>>();

        public static void Add(Int32 id, UInt16 recordSize, UInt16 maxRecordsPerRequest,
            IList<MelletorPropertyType> properties)
        {
            RecordSize[id] = recordSize;
            MaximumRecordsPerRequest[id] = maxRecordsPerRequest;
            Properties[id] = properties;
        }
    }
}
