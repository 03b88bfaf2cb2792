/*
 * Keeps one table, Entries, linking each protocol type to its size, its SQLite column type name
 * and its .NET type, and searches it in both directions. FromWindowsType looks up by .NET type and
 * FromSQLiteType by column type text. Both walk the array in order and take the first match, so
 * earlier entries win over later ones with the same key, and every non-nullable entry comes before
 * the nullable ones. A miss gives Undefined or null rather than an exception.
 */
using System;
using System.Linq;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public class MelletorDataTypeMapEntry
    {
        public MelletorDataTypes MelletorType { get; set; }

        public string SQLiteTypeName { get; set; }

        public Type WindowsType { get; set; }

        public int MelletorTypeSize { get; set; }

        public bool IsNullable { get; set; }

        /// <summary>
        /// Parameters come in the order type, size, SQLite name, .NET type, nullable, which differs
        /// from the property order above.
        /// </summary>
        public MelletorDataTypeMapEntry(MelletorDataTypes melletorType, int melletorNativeSize, string SQLiteName, Type windowType, bool isNullable)
        {
            MelletorType = melletorType;
            MelletorTypeSize = melletorNativeSize;
            WindowsType = windowType;
            SQLiteTypeName = SQLiteName;
            IsNullable = isNullable;
        }
    }

    public static class MelletorDataTypeMap
    {
        public static readonly MelletorDataTypeMapEntry[] Entries = new[] {
            new MelletorDataTypeMapEntry(MelletorDataTypes.U8, 1, "uint(1)", typeof(Byte), false),
            new MelletorDataTypeMapEntry(MelletorDataTypes.S8, 1, "int(1)", typeof(SByte), false),
            new MelletorDataTypeMapEntry(MelletorDataTypes.U16, 2, "uint(2)", typeof(UInt16), false),
            new MelletorDataTypeMapEntry(MelletorDataTypes.S16, 2, "int(2)", typeof(Int16), false),
            new MelletorDataTypeMapEntry(MelletorDataTypes.U32, 4, "uint(4)", typeof(UInt32), false),
            new MelletorDataTypeMapEntry(MelletorDataTypes.S32, 4, "int(4)", typeof(Int32), false),
            new MelletorDataTypeMapEntry(MelletorDataTypes.Double, 8, "real(8)", typeof(Double), false),
            new MelletorDataTypeMapEntry(MelletorDataTypes.Double, 8, "real", typeof(Double), false),
            new MelletorDataTypeMapEntry(MelletorDataTypes.Single, 4, "real(4)", typeof(Single), false),
            new MelletorDataTypeMapEntry(MelletorDataTypes.LengthPrefixedWideString, -1, "wtext", typeof(string), false),
            new MelletorDataTypeMapEntry(MelletorDataTypes.LengthPrefixedString, -1, "text", typeof(string), false),

            new MelletorDataTypeMapEntry(MelletorDataTypes.Nullable, 1, "uint(1)", typeof(Byte), true),
            new MelletorDataTypeMapEntry(MelletorDataTypes.S8 | MelletorDataTypes.Nullable, 1, "int(1)", typeof(SByte), true),
            new MelletorDataTypeMapEntry(MelletorDataTypes.U16 | MelletorDataTypes.Nullable, 2, "uint(2)", typeof(UInt16), true),
            new MelletorDataTypeMapEntry(MelletorDataTypes.S8 | MelletorDataTypes.U16 | MelletorDataTypes.Nullable, 2, "int(2)", typeof(Int16), true),
            new MelletorDataTypeMapEntry(MelletorDataTypes.U32 | MelletorDataTypes.Nullable, 4, "uint(4)", typeof(UInt32), true),
            new MelletorDataTypeMapEntry(MelletorDataTypes.S8 | MelletorDataTypes.U32 | MelletorDataTypes.Nullable, 4, "int(4)", typeof(Int32), true),
            new MelletorDataTypeMapEntry(MelletorDataTypes.S8 | MelletorDataTypes.U16 | MelletorDataTypes.U32 | MelletorDataTypes.Nullable, 8, "real(8)", typeof(Double), true),
            new MelletorDataTypeMapEntry(MelletorDataTypes.S8 | MelletorDataTypes.NullTerminatedString | MelletorDataTypes.Nullable, -1, "text", typeof(string), true),
            new MelletorDataTypeMapEntry(MelletorDataTypes.U16 | MelletorDataTypes.DateTime | MelletorDataTypes.Nullable, -1, "wtext", typeof(string), true)
        };

        /// <summary>
        /// Double and string each appear more than once, so the first entry decides. typeof(double)
        /// gives Double with size 8, and typeof(string) gives LengthPrefixedWideString with size
        /// -1, never LengthPrefixedString. A type not in the table, such as typeof(int?) or
        /// typeof(long), gives Undefined with size -1.
        /// </summary>
        public static MelletorDataTypes FromWindowsType(Type dataType, out int size)
        {
            var entry = Entries.FirstOrDefault(e => e.WindowsType == dataType);

            if (entry != null) {
                size = entry.MelletorTypeSize;
            }
            else {
                size = -1;
            }

            return entry != null ? entry.MelletorType : MelletorDataTypes.Undefined;
        }

        public static MelletorDataTypeMapEntry FromSQLiteType(string sqlType, out int size)
        {
            int idx = sqlType.IndexOf('(');
            int idx2 = sqlType.IndexOf(')');
            size = -1;
            if (idx > 0) {
                string typeSize = sqlType.Substring(idx + 1, idx2 - idx - 1);
                size = Int32.Parse(typeSize);
            }

            // Stored names keep their parentheses ("uint(1)") but baseType has them stripped, so
            // the first search can only match "real", "text" or "wtext".
            string baseType = idx == -1 ? sqlType.ToLower() : sqlType.Substring(0, idx).ToLower();

            // size is an out parameter, which a lambda may not capture, so it is copied first.
            int bracketSize = size;
            // A bracket size must equal the entry's size unless the entry is variable length.
            // "text(20)" matches text and keeps size 20, and "REAL(8)" matches real, but "real(4)"
            // does not.
            var type = Entries.FirstOrDefault(e => e.SQLiteTypeName == baseType && (bracketSize == -1 || e.MelletorTypeSize == -1 || e.MelletorTypeSize == bracketSize));

            if (type == null) {
                // The fallback compares the whole argument as given, without lowering case.
                // "uint(1)" finds the U8 entry, but "UINT(1)" finds nothing and returns null with
                // size already set to 1.
                type = Entries.FirstOrDefault(e => e.SQLiteTypeName == sqlType);
            }

            if (type != null && size == -1) {
                size = type.MelletorTypeSize;
            }

            return type;
        }
    }
}
