/*
 * Translates between the protocol's data types, their sizes in bytes, and the type names used in
 * SQL column definitions and by .NET. SizeList gives each type's size, with -1 where the length
 * varies. Map and WindowsTypeName turn a name into a protocol type by exact, case-sensitive
 * dictionary lookup, and GetTypeAsMelletorDataType reads WindowsTypeName using a Type's short
 * name. FromSQLType parses a column type such as "int(4)" itself and returns type and size
 * together, consulting neither Map nor SizeList. The tables sit in static readonly fields, built
 * once before the class is first used.
 */
using System;
using System.Collections.Generic;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public static class MelletorDataTypeInfo
    {
        /// <summary>
        /// Sizes are in bytes, with -1 for strings, arrays and records. Each Nullable entry is
        /// exactly one byte larger than its base type: for example, U16 2 becomes Nullable | U16 3,
        /// and Decimal 16 becomes 17, while variable-length types stay -1. Keys built with | must
        /// not equal any other key. The initializer calls Add, which throws on a duplicate, and
        /// after that every access to the class would fail with a TypeInitializationException.
        /// </summary>
        public static readonly Dictionary<MelletorDataTypes, int> SizeList = new Dictionary<MelletorDataTypes, int>
        {
            { MelletorDataTypes.Undefined, 0 },
            { MelletorDataTypes.U8, 1 },
            { MelletorDataTypes.S8, 1 },
            { MelletorDataTypes.U16, 2 },
            { MelletorDataTypes.S16, 2 },
            { MelletorDataTypes.U32, 4 },
            { MelletorDataTypes.S32, 4 },
            { MelletorDataTypes.Single, 4 },
            { MelletorDataTypes.Double, 8 },
            { MelletorDataTypes.NullTerminatedString, -1 },
            { MelletorDataTypes.LengthPrefixedString, -1 },
            { MelletorDataTypes.LengthPrefixedWideString, -1 },
            { MelletorDataTypes.Boolean, 1 },
            { MelletorDataTypes.S64, 8 },
            { MelletorDataTypes.Integer, 8 },
            { MelletorDataTypes.Decimal, 16 },
            { MelletorDataTypes.Date, 4 },
            { MelletorDataTypes.Time, 3 },
            { MelletorDataTypes.DateTime, 7 },
            { MelletorDataTypes.NullTerminatedWideString, -1 },
            { MelletorDataTypes.Array, -1 },
            { MelletorDataTypes.Record, -1 },
            { MelletorDataTypes.RecordData, -1 },
            { ( MelletorDataTypes.Array | MelletorDataTypes.S8 ), -1 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.U8 ), 2 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.S8 ), 2 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.U16 ), 3 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.S16 ), 3 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.U32 ), 5 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.S32 ), 5 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.Single ), 5 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.Double ), 9 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.NullTerminatedString ), -1 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.LengthPrefixedString ), -1 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.LengthPrefixedWideString ), -1 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.Boolean ), 2 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.S64 ), 9 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.Integer ), 9 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.Decimal ), 17 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.Date ), 5 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.Time ), 4 },
            { ( MelletorDataTypes.Nullable | MelletorDataTypes.DateTime ), 8 },
        };

        /// <summary>
        /// Looks the type up by its short Name, for example "UInt16". Names not listed throw
        /// KeyNotFoundException. The keys "Uint16", "Int8", "Int" and "UInt" are not .NET short
        /// type names; "UInt16" and "SByte" are listed as well.
        /// </summary>
        public static MelletorDataTypes GetTypeAsMelletorDataType(Type type)
        {
            // Matches on Type.Name alone, so the namespace plays no part and nullable or array
            // types are not found: typeof(int?).Name is "Nullable`1" and typeof(byte[]).Name is
            // "Byte[]".
            return WindowsTypeName[type.Name];
        }

        /// <summary>
        /// Keys are lower case and matched case-sensitively, so "INT" is not found. "int", "uint"
        /// and "bigint" all give Integer (8 bytes in SizeList), while "int32" gives S32 and "real"
        /// gives Double.
        /// </summary>
        public static readonly Dictionary<string, MelletorDataTypes> Map = new Dictionary<string, MelletorDataTypes>
        {
            { "", MelletorDataTypes.Undefined },
            { "bit", MelletorDataTypes.Boolean },
            { "byte", MelletorDataTypes.U8 },
            { "tinyint", MelletorDataTypes.U8 },
            { "int8", MelletorDataTypes.S8 },
            { "int16", MelletorDataTypes.S16 },
            { "uint16", MelletorDataTypes.U16 },
            { "int32", MelletorDataTypes.S32 },
            { "int", MelletorDataTypes.Integer },
            { "uint32", MelletorDataTypes.U32 },
            { "single", MelletorDataTypes.Single },
            { "double", MelletorDataTypes.Double },
            { "real", MelletorDataTypes.Double },
            { "string", MelletorDataTypes.LengthPrefixedString },
            { "wstring", MelletorDataTypes.LengthPrefixedWideString },
            { "nvarchar", MelletorDataTypes.LengthPrefixedString },
            { "integer", MelletorDataTypes.Integer },
            { "uint", MelletorDataTypes.Integer },
            { "text", MelletorDataTypes.LengthPrefixedString },
            { "wtext", MelletorDataTypes.LengthPrefixedWideString },
            { "bigint", MelletorDataTypes.Integer },
            { "datetime", MelletorDataTypes.DateTime }
        };

        /// <summary>
        /// Keys are .NET short type names matched case-sensitively. "Int32" and "Int" both give
        /// S32, and "String" gives LengthPrefixedString, not LengthPrefixedWideString.
        /// </summary>
        public static readonly Dictionary<string, MelletorDataTypes> WindowsTypeName = new Dictionary<string, MelletorDataTypes>
        {
            { "", MelletorDataTypes.Undefined },
            { "Boolean", MelletorDataTypes.Boolean },
            { "Byte", MelletorDataTypes.U8 },
            { "Int8", MelletorDataTypes.S8 },
            { "SByte", MelletorDataTypes.S8 },
            { "Int16", MelletorDataTypes.S16 },
            { "Uint16", MelletorDataTypes.U16 },
            { "UInt16", MelletorDataTypes.U16 },
            { "Int32", MelletorDataTypes.S32 },
            { "Int", MelletorDataTypes.S32 },
            { "UInt", MelletorDataTypes.U32 },
            { "UInt32", MelletorDataTypes.U32 },
            { "Single", MelletorDataTypes.Single },
            { "Double", MelletorDataTypes.Double },
            { "String", MelletorDataTypes.LengthPrefixedString },
            { "DateTime", MelletorDataTypes.DateTime }
        };

        /// <summary>
        /// Method that translates a column type description read from the Melletor to one of its protocol data types
        /// </summary>
        /// <param name="sqlLiteColumnType">String returned from the melletor as a description of it's datatype</param>
        /// <param name="melletorProtocolSize"></param>
        /// <returns></returns>
        public static MelletorDataTypes FromSQLType(string sqlLiteColumnType, out int melletorProtocolSize)
        {
            // A size in parentheses is read as a decimal number. For "int(4)", '(' is at 3 and ')'
            // at 5, so Substring(4, 1) gives "4". A '(' with no ')' after it makes the length
            // negative and Substring throws. Non-numeric text makes Convert.ToInt32 throw, and a
            // null argument throws at IndexOf.
            int typeSizeStartIndex = sqlLiteColumnType.IndexOf('(');
            int typeSizeEndIndex = sqlLiteColumnType.IndexOf(')');

            int parameterSize = 0;

            // The test is > 0, so a '(' at index 0 leaves parameterSize 0 and an empty base name,
            // which no case matches, giving Undefined.
            if (typeSizeStartIndex > 0) {
                parameterSize = Convert.ToInt32(sqlLiteColumnType.Substring(typeSizeStartIndex + 1, (typeSizeEndIndex - typeSizeStartIndex - 1)));
            }
            // Only the name before '(' is lowered and spaces are kept, so "INT(4)" works, but "int
            // (4)" yields "int " and ends as Undefined.
            string sqlType = (typeSizeStartIndex == -1) ? sqlLiteColumnType.ToLower() : sqlLiteColumnType.Substring(0, typeSizeStartIndex).ToLower();
            switch (sqlType)
            {
                case "bool":
                {
                    // Any size in parentheses is ignored for bool.
                    melletorProtocolSize = 1;
                    return (MelletorDataTypes.Boolean);
                }
                case "text":
                {
                    // Without parentheses parameterSize stays 0, so "text" reports size 0, not the
                    // -1 SizeList gives strings, while "text(32)" reports 32.
                    melletorProtocolSize = parameterSize;
                    return MelletorDataTypes.LengthPrefixedString;
                }
                case "wtext":
                {
                    melletorProtocolSize = parameterSize;
                    return MelletorDataTypes.LengthPrefixedWideString;
                }
                case "real":
                {
                    // Only an explicit 4 selects Single: "real(4)" gives Single and 4, while
                    // "real", "real(8)" and "real(2)" all give Double and 8.
                    melletorProtocolSize = parameterSize == 4 ? 4 : 8;
                    return parameterSize == 4 ? MelletorDataTypes.Single : MelletorDataTypes.Double;
                }
            }
            // int and uint are resolved by appending the size to the name, so "int(2)" becomes
            // "int2" and gives S16. For any other name the switch value is null and matches
            // nothing, and sizes not listed, such as "int(3)", fall through both switches.
            switch (sqlType == "int" ? sqlType + parameterSize : null)
            {
                case "int1":
                {
                    melletorProtocolSize = 1;
                    return MelletorDataTypes.S8;
                }
                case "int2":
                {
                    melletorProtocolSize = 2;
                    return MelletorDataTypes.S16;
                }
                case "int4":
                {
                    melletorProtocolSize = 4;
                    return MelletorDataTypes.S32;
                }
                case "int8":
                {
                    melletorProtocolSize = 8;
                    return MelletorDataTypes.S64;
                }
            }
            switch (sqlType == "uint" ? sqlType + parameterSize : null)
            {
                case "uint1":
                {
                    melletorProtocolSize = 1;
                    return MelletorDataTypes.U8;
                }
                case "uint2":
                {
                    melletorProtocolSize = 2;
                    return MelletorDataTypes.U16;
                }
                case "uint4":
                {
                    melletorProtocolSize = 4;
                    return MelletorDataTypes.U32;
                }
                case "uint8":
                {
                    melletorProtocolSize = 8;
                    return MelletorDataTypes.U64;
                }
            }

            // Names not handled above, including "bigint", "datetime" and "int32" from Map, end
            // here with size -1.
            melletorProtocolSize = -1;
            return MelletorDataTypes.Undefined;
        }
    }
}
