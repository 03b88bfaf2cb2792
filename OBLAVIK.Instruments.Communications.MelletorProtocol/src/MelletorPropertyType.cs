/*
 * Describes one named, typed field in a record layout. It is either built in code, with a size
 * taken from MelletorDataTypeInfo.SizeList, or read from a stream together with its metadata
 * values. Write emits the type byte, the length-prefixed name and a single metadata byte.
 */
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public class MelletorPropertyType
    {
        #region Properties
        public String Name { get; set; }
        public MelletorDataTypes DataType { get; set; }
        public ushort Size { get; set; }
        public IList<object> MetaData { get; set; }
        public byte? MetaDataByte { get; set; }

        /// <summary>
        /// Matches the byte count Write produces: 1 type byte, 2 name-length bytes, the name's
        /// characters and 1 metadata byte. For example, a name "Temp" gives 8.
        /// </summary>
        public int TypeSize
        {
            get {
                return 3 + (Name == null ? 0: Name.Length) + 1; }
        }
        #endregion
        #region Constructor
        /// <summary>
        /// A size of -1 means the default size from SizeList is used. Types not in SizeList get
        /// Size 0, even when a size is passed in.
        /// </summary>
        public MelletorPropertyType(MelletorDataTypes dt, int size = -1)
        {
            DataType = dt;
            if (MelletorDataTypeInfo.SizeList.ContainsKey(dt))
                Size = size == -1 ? (ushort)MelletorDataTypeInfo.SizeList[dt] : (ushort)size;
            else
                Size = 0;
        }
        /// <summary>
        /// This constructor does not check SizeList first, so when size is -1 the type must be
        /// listed there.
        /// </summary>
        public MelletorPropertyType(MelletorDataTypes dt, string name, int size = -1)
        {
            DataType = dt;
            Name = name;
            Size = size == -1 ? (ushort)MelletorDataTypeInfo.SizeList[dt] : (ushort)size;
        }
        /// <summary>
        /// Reads the type byte, the name, a metadata count byte and then that many property values.
        /// Size stays 0 and MetaDataByte stays null.
        /// </summary>
        public MelletorPropertyType(System.IO.BinaryReader br)
        {
            DataType = (MelletorDataTypes)(br.ReadByte());
            Name = MelletorPropertyValue.ReadValue(MelletorDataTypes.LengthPrefixedString, br) as String;
            var metaCount = br.ReadByte();
            MetaData = new List<Object>(metaCount);
            while(metaCount-- > 0)
            {
                MetaData.Add(new MelletorPropertyValue(br));
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// When MetaDataByte is set it replaces the metadata count byte. The metadata values
        /// themselves are never written. The return value is the number of bytes written and
        /// requires a non-null Name.
        /// </summary>
        public virtual int Write(BinaryWriter bw)
        {
            //Type
            bw.Write((byte)DataType);
            //Name
            Extensions.WriteLengthPrefixedString(bw, Name);
            //MetaData
            if (MetaDataByte != null)
                bw.Write((byte)MetaDataByte.Value);
            else
            {
                var metaDataCount = (byte)(MetaData == null ? 0 : MetaData.Count);
                bw.Write(metaDataCount);
            }

            return 3 + Name.Length + 1;
        }
        public override string ToString()
        {
            return $"\'{Name}\'({DataType})";
        }
        #endregion
    }
}
