/*
 * Encodes and decodes the typed values of the Melletor wire format: a type byte from
 * MelletorDataTypes followed by a payload whose layout that type selects. ReadValue and the static
 * Write are the two halves of the codec, and they must change together for every type. The
 * instance Write and Size wrap them and add the leading type byte. A Nullable-flagged type carries
 * an indicator byte before its payload. An Array-flagged type carries a 16-bit count, followed by
 * elements that have no type bytes of their own. Record, RecordData and Multiple payloads are
 * delegated to the table classes and to MelletorMultiplePropertyArray.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// A data value that is sent and received from to a Melletor Protocol unit.
    /// </summary>
    public class MelletorPropertyValue : MelletorPropertyType
    {
        /// <summary>
        /// Gets or sets the value being sent or received.
        /// </summary>
        /// <value>The value.</value>
        public object Value { get; set; }

        /// <summary>
        /// Gets the size of the data value in bytes.
        /// </summary>
        /// <value>The size.</value>
        public virtual int Size
        {
            get
            {
                Int32 s;
                
                // Array-flagged types cost 2 bytes of count plus element size times element count.
                // With an element size of 2 and three elements, s is 2 + 6 = 8 and the getter
                // returns 9.
                if ((DataType & MelletorDataTypes.Array) == MelletorDataTypes.Array)
                {
                    // The element type is found by clearing the Array bit, and its fixed size is
                    // looked up in SizeList.
                    int b = MelletorDataTypeInfo.SizeList[(MelletorDataTypes) (byte) (DataType &  ~MelletorDataTypes.Array)];
                    Array a = (Array) Value;
                    s = 2 + (a.Length*b);
                }
                else
                {

                    s = MelletorDataTypeInfo.SizeList[DataType];
                    // A SizeList entry of -1 marks a variable-size type whose length depends on
                    // the value. For example, a NullTerminatedString "abc" gives 3 + 1 = 4, and
                    // the getter returns 5.
                    if (s == -1)
                    {
                        switch (DataType)
                        {
                            case MelletorDataTypes.NullTerminatedString:
                                {
                                    s = ((string) Value).Length;
                                    s += 1; // For NULL terminator
                                    break;
                                }
                            case MelletorDataTypes.LengthPrefixedString:
                                {
                                    // The character count equals the byte count because Write
                                    // encodes this type as ASCII, one byte per character.
                                    s = ((string) Value).Length;
                                    s += 2; // 2 == UInt16
                                    break;
                                }
                            case MelletorDataTypes.LengthPrefixedWideString:
                                {
                                    // This counts the UTF-8 bytes that Write encodes.
                                    s = Encoding.UTF8.GetByteCount((string) Value); // Include WideString
                                    // "é" encodes to 2 UTF-8 bytes, so s becomes 4 and the getter
                                    // returns 5.
                                    s += 2; // 2 == UInt16
                                    break;
                                }
                            case MelletorDataTypes.Record:
                                {
                                    // Record and RecordData sizes come from the table classes,
                                    // which include their headers and rows.
                                    s = ((MelletorTableValue) Value).Size;
                                    break;
                                }
                            case MelletorDataTypes.RecordData:
                                {
                                    s = ((MelletorTableDataRows) Value).Size;
                                    break;
                                }
                            case MelletorDataTypes.Array:
                                {
                                    s = 2 + ((byte[]) Value).Length;// Same as LengthPrefixedString
                                    break;
                                }
                        }
                    }
                }
                // The extra byte is the leading type byte that the instance Write always emits.
                return (s + 1); // Add one for type
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="MelletorPropertyValue"/> class 
        /// creating one with no type specified.
        /// </summary>
        public MelletorPropertyValue() : base((MelletorDataTypes) byte.MaxValue, -1)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="OBLAVIK.Instruments.Communications.MelletorProtocol.MelletorPropertyValue"/> class.
        /// </summary>
        /// <param name="dt">Data type.</param>
        public MelletorPropertyValue(MelletorDataTypes dt)
            : base(dt, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MelletorPropertyValue"/> class
        /// creating one with the specified datatype and value.
        /// </summary>
        /// <param name="dt">The data type.</param>
        /// <param name="value">The value to be managed.</param>
        public MelletorPropertyValue(MelletorDataTypes dt, object value)
            : base(dt, -1)
        {
            // The value is not checked against dt here; a mismatch only shows up when Write
            // unboxes it.
            Value = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MelletorPropertyValue"/> class
        /// creating one with a value retrieved from the BinaryReader.
        /// </summary>
        /// <param name="br">Br.</param>
        public MelletorPropertyValue(BinaryReader br)
            : base((MelletorDataTypes) Byte.MaxValue, -1)
        {
            // The type byte is read first and then its payload. No query identifier is passed, so
            // a RecordData payload read this way looks up cache key 0.
            DataType = (MelletorDataTypes) br.ReadByte();
            Value = ReadValue(DataType, br);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MelletorPropertyValue"/> class
        /// creating one with the specified datatype and the value read from the BinaryReader.
        /// </summary>
        /// <param name="dt">The data type.</param>
        /// <param name="br">The BinaryReader.</param>
        public MelletorPropertyValue(MelletorDataTypes dt, BinaryReader br)
            : this(dt)
        {
            // The caller supplies the type, so no type byte is consumed; the reader must already
            // be positioned at the payload.
            Value = ReadValue(dt, br);
        }

        /// <summary>
        /// Create a MelletorPropertyValue from the specified BinaryReader.
        /// </summary>
        /// <param name="br">The BinaryReader data source.</param>
        public static MelletorPropertyValue Create(BinaryReader br, int? queryIdentifier = null)
        {
            // This is the path that forwards queryIdentifier, which a RecordData payload needs to
            // find its cached layout.
            MelletorDataTypes type = (MelletorDataTypes) br.ReadByte();
            return new MelletorPropertyValue(type)
            {
                Value = ReadValue(type, br, queryIdentifier)
            };
        }

        /// <summary>
        /// This overload reads record data using a layout supplied by the caller, not one taken
        /// from MelletorTableCache. The type byte is consumed and kept, but it is not used for
        /// parsing.
        /// </summary>
        internal static MelletorPropertyValue Create(BinaryReader br, IList<MelletorPropertyType> properties, UInt16 recordSize)
        {
            // Rows are parsed column by column from the types in properties; recordSize is only
            // stored on the result.
            return new MelletorPropertyValue((MelletorDataTypes)br.ReadByte()) { Value = new MelletorTableDataRows(recordSize, properties, br) };
        }
        /// <summary>
        /// Reads a value of the specified type from the BinaryReader.
        /// </summary>
        /// <param name="dt">The type of data to read.</param>
        /// <param name="br">The BinaryReader from which to read the value.</param>
        /// <returns>The value.</returns>
        public static object ReadValue(MelletorDataTypes dt, BinaryReader br, int? queryIdentifier = null)
        {
            Object value = null;
            // For a Nullable type the indicator byte comes before the payload. A non-zero
            // indicator means null, but the payload is still read so the stream stays aligned for
            // the next value.
            bool isNullable = (dt & MelletorDataTypes.Nullable) == MelletorDataTypes.Nullable;
            // The Nullable bit is cleared so the switch below matches the base type.
            dt = (MelletorDataTypes)((byte)dt & ~(byte)MelletorDataTypes.Nullable);
            bool isNull = false;
            if (isNullable)
                isNull = br.ReadByte() != 0;
            // Multi-byte numbers are read little-endian, as BinaryReader always does.
            switch (dt)
            {
                case MelletorDataTypes.U8:
                    value = br.ReadByte();
                    break;
                case MelletorDataTypes.S8:
                    value = br.ReadSByte();
                    break;
                case MelletorDataTypes.U16:
                    value = br.ReadUInt16();
                    break;
                case MelletorDataTypes.S16:
                    value = br.ReadInt16();
                    break;
                case MelletorDataTypes.U32:
                    value = br.ReadUInt32();
                    break;
                case MelletorDataTypes.S32:
                    value = br.ReadInt32();
                    break;
                case MelletorDataTypes.U64:
                    value = br.ReadUInt64();
                    break;
                case MelletorDataTypes.S64:
                    value = br.ReadInt64();
                    break;
                case MelletorDataTypes.Single:
                    value = br.ReadSingle();
                    break;
                case MelletorDataTypes.Double:
                    value = br.ReadDouble();
                    break;
                case MelletorDataTypes.Boolean:
                    // Any non-zero byte reads as true.
                    value = br.ReadByte() != 0;
                    break;
                case MelletorDataTypes.Guid:
                    // The 16 raw bytes are in Guid byte-array order, the same order that
                    // ToByteArray produces in Write.
                    value = new Guid(br.ReadBytes(16));
                    break;
                case MelletorDataTypes.Time:
                    try
                    {
                        // All three bytes are read as arguments before the constructor runs. An
                        // out-of-range time such as hour 24 therefore throws only after the stream
                        // has advanced; it is caught and the value stays null. The date part is
                        // always 0001-01-01.
                        value = new DateTime(1, 1, 1, br.ReadByte(), br.ReadByte(), br.ReadByte());
                    }
                    catch { }
                    break;
                case MelletorDataTypes.Date:
                    {
                        UInt16 year = br.ReadUInt16();
                        byte month = br.ReadByte();
                        byte day = br.ReadByte();
                        // A zero year means no date, which matches the four zero bytes Write emits
                        // for null. An invalid month or day, such as month 13, is caught and also
                        // yields null.
                        if(year!=0)
                        try
                        {
                            value = new DateTime(year, month, day);
                        }
                        catch { }
                        break;
                    }
                case MelletorDataTypes.DateTime:
                    {
                        UInt16 year = br.ReadUInt16();
                        byte month = br.ReadByte();
                        byte day = br.ReadByte();
                        byte hour = br.ReadByte();
                        byte minute = br.ReadByte();
                        byte second = br.ReadByte();
                        // Seven bytes are always consumed before validation. A zero year or an
                        // impossible date gives null, mirroring the seven zero bytes Write emits
                        // for null.
                        if (year != 0)
                        {
                            try
                            {
                                value = new DateTime(year, month, day, hour, minute, second);
                            }
                            catch (Exception)
                            {
                                value = null;
                            }
                        }
                        else value = null;
                        break;
                    }
                case MelletorDataTypes.Multiple:
                    {
                        // The grid reads its own row and column counts and then each cell with its
                        // type byte.
                        value = new MelletorMultiplePropertyArray(br);
                        break;
                    }
                case MelletorDataTypes.LengthPrefixedString:
                    {
                        // Each byte becomes one char with the same code (0xE9 becomes U+00E9), and
                        // the length counts bytes, up to 65535.
                        UInt16 length = br.ReadUInt16();
                        StringBuilder sb = new StringBuilder(length);
                        for (UInt16 i = 0; i < length; ++i)
                            sb.Append((char)br.ReadByte());
                        value = sb.ToString();
                        break;
                    }
                case MelletorDataTypes.LengthPrefixedWideString:
                    {
                        byte[] buffer;
                        // The prefix counts encoded UTF-8 bytes, not characters.
                        UInt16 length = br.ReadUInt16();
                        buffer = br.ReadBytes(length);
                        value = Encoding.UTF8.GetString(buffer);
                        break;
                    }
                case MelletorDataTypes.NullTerminatedString:
                    {
                        StringBuilder sb = new StringBuilder();
                        byte c;
                        // Bytes are read up to the zero terminator, which is consumed but not
                        // kept. Reaching the end of the stream first throws EndOfStreamException.
                        while ((c = br.ReadByte()) != 0)
                            sb.Append((char)c);
                        value = sb.ToString();
                        break;
                    }
                case MelletorDataTypes.Array:
                    {
                        // Plain Array is a counted run of raw bytes, and the value is a byte[].
                        UInt16 count = br.ReadUInt16();
                        value = br.ReadBytes(count);
                        break;
                    }
                // U16 arrays are decoded here. Other element types flagged as arrays are decoded
                // element by element in the default case.
                case MelletorDataTypes.U16 | MelletorDataTypes.Array:
                    {
                        UInt16 count = br.ReadUInt16();
                        UInt16[] values = new UInt16[count];
                        for(int i=0;i<count;i++)
                            values[i] = br.ReadUInt16();
                        value = values;
                        break;
                    }
                case MelletorDataTypes.Record:
                    {
                        // Reading a Record also registers its layout in MelletorTableCache for
                        // later RecordData replies.
                        value = new MelletorTableValue(br);
                        break;
                    }
                case MelletorDataTypes.RecordData:
                    {
                        // RecordData carries no layout of its own, so it depends on
                        // MelletorTableCache having been filled by an earlier Record reply with the
                        // same identifier.
                        value = new MelletorTableDataRows(br, queryIdentifier);
                        break;
                    }
                default:
                    // Any other array type is read element by element by recursion, with no type
                    // byte per element and no query identifier. The result is object[], not a
                    // typed array; for example, Array|S32 with count 2 gives two boxed Int32
                    // values.
                    if ((dt & MelletorDataTypes.Array) == MelletorDataTypes.Array)
                    {
                        MelletorDataTypes elementType = (MelletorDataTypes) (byte) (dt & ~MelletorDataTypes.Array);
                        UInt16 count = br.ReadUInt16();
                        object[] values = new object[count];
                        for (int i = 0; i < count; i++)
                            values[i] = ReadValue(elementType, br);
                        value = values;
                    }
                    break;
            }
            
            // This is where a value read after a non-zero Nullable indicator is discarded.
            return (isNull) ? null : value;
        }

        /// <summary>
        /// Write the value to client the specified BinaryWriter.
        /// </summary>
        /// <param name="bw">The BinaryWriter.</param>
        public override int Write(BinaryWriter bw)
        {
            // The count starts at 1 for the type byte written next.
            int size = 1;
            bw.Write((byte)DataType);
            if ((DataType & MelletorDataTypes.Array) == MelletorDataTypes.Array)
            {
                MelletorDataTypes basicType = (MelletorDataTypes) (byte) (DataType & ~MelletorDataTypes.Array);
                Array a = (Array)Value;
                // The element count is written as 16 bits, matching the UInt16 that ReadValue
                // reads.
                bw.Write((ushort)a.Length);
                size += 2;
                // Elements go through the static Write with the base type, so they get no type
                // byte of their own.
                foreach (Object o in a)
                    size += Write(bw, basicType, o);
            }
            else
                size += Write(bw, DataType, Value);
            return size;
        }

        /// <summary>
        /// Writes only the payload for dataType, without a type byte. It returns the bytes written,
        /// including the Nullable indicator when there is one.
        /// </summary>
        public static int Write(BinaryWriter bw, MelletorDataTypes dataType, Object value)
        {
            if (bw == null)
                throw new ArgumentNullException("bw");

            Boolean isNullable = (dataType & MelletorDataTypes.Nullable) == MelletorDataTypes.Nullable;
            dataType = (MelletorDataTypes)((byte)dataType & ~(byte)MelletorDataTypes.Nullable);

            if (isNullable)
            {
                // A null indicator of 1 means null. A fixed-size type is then padded with zeros so
                // the record keeps a constant layout. Variable-size types fall through and are
                // written normally, a null ASCII string being written as an empty one.
                bw.Write((byte)((value == null || value == DBNull.Value) ? 1 : 0));
                if ((value == null || value == DBNull.Value))
                {
                    // Fixed-size types are padded; a fixed size of 4 gives one indicator byte plus
                    // four zeros, returning 5.
                    if (MelletorDataTypeInfo.SizeList[dataType] != -1)
                    {
                        bw.WriteRepeatingBytes(MelletorDataTypeInfo.SizeList[dataType], (byte) 0);
                        return 1 + MelletorDataTypeInfo.SizeList[dataType];
                    }
                    else if (dataType == MelletorDataTypes.LengthPrefixedString || dataType == MelletorDataTypes.NullTerminatedString)
                        value = String.Empty;
                }
            }

            int size = 0;
            switch (dataType)
            {
                case MelletorDataTypes.U8:
                    // Unboxing needs the exact boxed type, so every case here throws
                    // InvalidCastException for a mismatch, such as a boxed Int32 given for U16. U8
                    // also accepts a boxed Int64 and keeps its low 8 bits, so 300 becomes 44.
                    if (value.GetType() == typeof(Int64))
                        bw.Write((Byte)((Int64)value));
                    else
                        bw.Write((Byte)value);
                    size = sizeof(Byte);
                    break;
                case MelletorDataTypes.S8:
                    bw.Write((SByte)value);
                    size = sizeof(SByte);
                    break;
                case MelletorDataTypes.U16:
                    bw.Write((UInt16)value);
                    size = sizeof(UInt16);
                    break;
                case MelletorDataTypes.S16:
                    bw.Write((Int16)value);
                    size = sizeof(Int16);
                    break;
                case MelletorDataTypes.U32:
                    bw.Write((UInt32)value);
                    size = sizeof(UInt32);
                    break;
                case MelletorDataTypes.S32:
                    bw.Write((Int32)value);
                    size = sizeof(Int32);
                    break;
                case MelletorDataTypes.U64:
                    bw.Write((UInt64)value);
                    size = sizeof(UInt64);
                    break;
                case MelletorDataTypes.S64:
                    bw.Write((Int64)value);
                    size = sizeof(Int64);
                    break;
                case MelletorDataTypes.Single:
                    bw.Write((Single)value);
                    size = sizeof(Single);
                    break;
                case MelletorDataTypes.Double:
                    bw.Write((Double)value);
                    size = sizeof(Double);
                    break;
                case MelletorDataTypes.Guid:
                    // The Guid is always 16 bytes in ToByteArray order.
                    bw.Write((((Guid)value).ToByteArray()));
                    size = 16;
                    break;
                case MelletorDataTypes.Time:
                    DateTime t = (DateTime)value;
                    // Only the hour, minute and second are written; the date part is dropped.
                    bw.Write((byte)t.Hour);
                    bw.Write((byte)t.Minute);
                    bw.Write((byte)t.Second);
                    size = 3;
                    break;
                case MelletorDataTypes.Date:
                    // Null writes four zero bytes, which ReadValue turns back into null because
                    // the year is 0.
                    if (value == null)
                    {
                        for (var i = 0; i < 4; i++)
                            bw.Write((byte)0);
                    }
                    else
                    {
                        DateTime d = (DateTime)value;
                        bw.Write((UInt16)d.Year);
                        bw.Write((byte)d.Month);
                        bw.Write((byte)d.Day);
                    }
                    size = 4;
                    break;
                case MelletorDataTypes.DateTime:
                    // Null writes seven zero bytes, which ReadValue reads back as null.
                    if (value == null)
                    {
                        for (var i = 0; i < 7; i++)
                            bw.Write((byte)0);
                    }
                    else
                    {
                        DateTime dt = (DateTime) value;
                        bw.Write((UInt16) dt.Year);
                        bw.Write((byte) dt.Month);
                        bw.Write((byte) dt.Day);
                        bw.Write((byte) dt.Hour);
                        bw.Write((byte) dt.Minute);
                        bw.Write((byte) dt.Second);
                    }
                    size = 7;
                    break;
                case MelletorDataTypes.LengthPrefixedString:
                    {
                        // ASCII encoding replaces each non-ASCII character with '?', so the byte
                        // count equals the character count that Size uses.
                        byte[] sb = System.Text.Encoding.ASCII.GetBytes((String)value);
                        bw.Write((ushort)(sb.Length));
                        bw.Write(sb);
                        size = sb.Length + 2;
                        break;
                    }
                case MelletorDataTypes.LengthPrefixedWideString:
                    // Null or DBNull writes a zero length, which reads back as an empty string,
                    // not null.
                    if (value == null || value.GetType() == typeof(DBNull))
                    {
                        bw.Write((ushort)0);
                        size += 2;
                    }
                    else
                    {
                        byte[] sb = System.Text.Encoding.UTF8.GetBytes((String) value);
                        bw.Write((ushort) (sb.Length));
                        bw.Write(sb);
                        size = sb.Length + 2;
                    }
                    break;
                case MelletorDataTypes.NullTerminatedString:
                    {
                        string VDT_NULL = (string)value;
                        // Each char is cast to a byte, keeping its low 8 bits. U+00E9 becomes
                        // 0xE9, the reverse of how ReadValue maps bytes to chars.
                        foreach (char c in VDT_NULL)
                            bw.Write((byte)c);
                        bw.Write((byte)0);
                        size = VDT_NULL.Length + 1;
                        break;
                    }
                case MelletorDataTypes.Boolean:
                    bw.Write((Byte)(((Boolean)value) == true ? 1 : 0));
                    size = 1;
                    break;
                case MelletorDataTypes.Multiple:
                    {
                        MelletorMultiplePropertyArray array = value as MelletorMultiplePropertyArray;
                        // Row and column counts are single bytes, and the column count is taken
                        // from the first row. Each cell goes through the instance Write, so it
                        // carries its own type byte.
                        bw.Write((Byte)array.Rows.Count);
                        bw.Write((Byte)array.Rows[0].Count);
                        size = 2;
                        foreach(List<MelletorPropertyValue> row in array.Rows)
                            foreach(MelletorPropertyValue v in row)
                                size+=v.Write(bw);
                        break;
                    }
                case MelletorDataTypes.RecordData:
                    {
                        MelletorTableDataRows vtdr = (MelletorTableDataRows)value;
                        // RecordData writes only the row count and rows, with no column header;
                        // the receiver needs the layout already cached.
                        vtdr.WriteData(bw);
                        size = vtdr.Size;
                        break;
                    }
                case MelletorDataTypes.Record:
                    {
                        MelletorTableValue vtv = (MelletorTableValue)value;
                        // Record writes the full header and the rows.
                        size = vtv.Write(bw);
                        break;
                    }
            }
            if (isNullable)
                ++size;
            return size;
        }

        /// <summary>
        /// Returns a System.String that represents the current System.Object.
        /// </summary>
        /// <returns>A System.String that represents the current System.Object.</returns>
        public override string ToString()
        {
            // The result is the enum name and the value, for example "U16: 5".
            return String.Format("{0}: {1}", this.DataType, Value);
        }
    }

    /// <summary>
    /// A Multiple value: a grid of complete typed values, each cell having its own type byte, so
    /// cells in one row may differ in type. The row count and column count precede the cells.
    /// </summary>
    public class MelletorMultiplePropertyArray : MelletorPropertyValue
    {
        public List<List<MelletorPropertyValue>> Rows;
        public MelletorMultiplePropertyArray(BinaryReader br)
            : base(MelletorDataTypes.Multiple)
        {
            // Both counts are single bytes, so a grid has at most 255 rows and 255 columns.
            Byte rows = br.ReadByte();
            Byte columns = br.ReadByte();
            Rows = new List<List<MelletorPropertyValue>>();
            for (Byte row = 0; row < rows; ++row)
            {
                var newrow = new List<MelletorPropertyValue>();
                for (Byte col = 0; col < columns; ++col)
                    newrow.Add(new MelletorPropertyValue(br));
                Rows.Add(newrow);
            }
        }

        /// <summary>
        /// Rows stays null here and must be assigned before Size, Write or ToString are used.
        /// </summary>
        public MelletorMultiplePropertyArray() : base(MelletorDataTypes.Multiple)
        {
            
        }

        public override int Size
        {
            get {
                int size = 3; // One for Type, one for Row Count, One for Column Count
                foreach (List<MelletorPropertyValue> row in Rows)
                    foreach (MelletorPropertyValue v in row)
                        size += v.Size;
                return size;
            }
        }


        public override int Write(BinaryWriter bw)
        {
            bw.Write((byte)DataType);
            // The constructors always set DataType to Multiple; another type only occurs if it is
            // changed afterwards.
            if (DataType == MelletorDataTypes.Multiple)
            {
                bw.Write((byte) Rows.Count);
                bw.Write((byte) Rows[0].Count);
                foreach (List<MelletorPropertyValue> row in Rows)
                    foreach (MelletorPropertyValue v in row)
                        v.Write(bw);
            }
            else
                throw new InvalidDataException();
            return 0;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The result is a header line, then one line per cell tagged with its row index.
            sb.AppendLine(String.Format("PropertyArray: {0} rows", Rows.Count));
            int i = 0;
            foreach (var row in Rows)
            {
                foreach (MelletorPropertyValue v in row)
                    sb.AppendLine(String.Format("Row {0}:{1}", i, v));
                i++;
            }

            return sb.ToString();

        }
    }
}
