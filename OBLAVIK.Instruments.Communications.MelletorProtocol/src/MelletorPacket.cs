using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;

using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// Base class for packets to and from an instrument (Command and Reply)
    /// </summary>
	public abstract class MelletorPacket
	{
        public byte CommandId { get; set; }
        /// <summary>
        /// Starts as an empty list; decoding replaces it only when the count is greater than zero.
        /// </summary>
        public IList<MelletorPropertyValue> Properties { get; set; } = new List<MelletorPropertyValue>();

        /// <summary>
        /// Convert to bytes for sending over the wire
        /// </summary>
        public abstract byte[] ToBytes();

        public MelletorPacket() { }
		/// <summary>
		/// Reads only the command id; derived classes read the rest of the header.
		/// </summary>
		public MelletorPacket(BinaryReader br)
		{
			CommandId = br.ReadByte();
		}

        #region Add

        /// <summary>
        /// Add a byte value to the properties in a packet
        /// </summary>
        /// <param name="byteValue"></param>
        public void Add(byte byteValue)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.U8) { Value = byteValue });
        }

        /// <summary>
        /// Add a sbyte value to the properties in a packet
        /// </summary>
        /// <param name="value"></param>
        public void Add(sbyte value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.S8) { Value = value });
        }

        /// <summary>
        /// Add a ushort value to the properties in a packet
        /// </summary>
        /// <param name="value"></param>
        public void Add(UInt16 value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.U16) { Value = value });
        }

        /// <summary>
        /// Add a short value to the properties in a packet
        /// </summary>
        /// <param name="value"></param>
        public void Add(Int16 value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.S16) { Value = value });
        }

        /// <summary>
        /// Add a UInt32 value to the properties in a packet
        /// </summary>
        /// <param name="value"></param>
        public void Add(UInt32 value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.U32) { Value = value });
        }

        /// <summary>
        /// Add a Int32 value to the properties in a packet
        /// </summary>
        /// <param name="value"></param>
        public void Add(Int32 value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.S32) { Value = value });
        }

        /// <summary>
        /// Add a UInt64 value to the properties in a packet
        /// </summary>
        /// <param name="value"></param>
        public void Add(UInt64 value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.U64) { Value = value });
        }

        /// <summary>
        /// Add a Int64 value to the properties in a packet
        /// </summary>
        /// <param name="value"></param>
        public void Add(Int64 value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.S64) { Value = value });
        }

        /// <summary>
        /// Add a Double value to the properties in a packet
        /// </summary>
        /// <param name="value"></param>
        public void Add(Double value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.Double) { Value = value });
        }

        /// <summary>
        /// Add a float value to the properties in a packet
        /// </summary>
        /// <param name="value"></param>
        public void Add(float value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.Single) { Value = value });
        }

        /// <summary>
        /// Add a string value to the properties in a packet
        /// </summary>
        /// <param name="value"></param>
        public void AddNullTerminatedString(string value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.NullTerminatedString) { Value = value });
        }

        /// <summary>
        /// Add a length prefixed string value to the properties in a packet
        /// </summary>
        /// <param name="value"></param>
        public void AddLengthPrefixedString(string value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.LengthPrefixedString) { Value = value });
        }

        /// <summary>
        /// Adds a <see cref="DateTime"/> to the packet. This can be a full date/time.
        /// </summary>
        /// <param name="value"></param>
        public void Add(DateTime value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.DateTime) { Value = value });
        }
        
        /// <summary>
        /// Adds a <see cref="DateTime"/>Date to the packet.
        /// </summary>
        /// <param name="value"></param>
        public void AddDate(DateTime value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.Date) { Value = value });
        }

        /// <summary>
        /// Adds a <see cref="DateTime"/>Time to the packet.
        /// </summary>
        /// <param name="value"></param>
        public void AddTime(DateTime value)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.Time) { Value = value });
        }

        /// <summary>
        /// Adds a boolean value to the packet
        /// </summary>
        /// <param name="boolean"></param>
        public void Add(bool boolean)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.Boolean) { Value = boolean });
        }

        /// <summary>
        /// Add a fixed length byte array value to the properties in a packet
        /// </summary>
        /// <param name="data">Bytes to add</param>
        public void Add(byte[] data)
        {
            Properties.Add(new MelletorPropertyValue(MelletorDataTypes.Array) { Value = data });
        }

        /// <summary>
        /// This method will add a .Net value to the commands property list. It is handy for writing a channel definition which might be one of several data types.
        /// 
        /// The passed value must not be null, for adding a null value use the Add method specifying a type and a null value.
        /// </summary>
        /// <param name="value">The value's type will be used to decide which Melletor type will be added to the parameters.</param>
        public void Add(Object value)
        {
            // Dispatches on the runtime type name. Types not listed here, such as SByte, Int64 or
            // Double, are ignored and add nothing. A null value throws NullReferenceException.
            switch (value.GetType().Name)
            {
                case "Single":
                    Add((Single)value); break;
                case "Byte":
                    Add((Byte)value); break;
                case "UInt16":
                    Add((UInt16)value); break;
                case "UInt32":
                    Add((UInt32)value); break;
                case "Int16":
                    Add((Int16)value); break;
                case "Int32":
                    Add((Int32)value); break;
                case "Boolean":
                    Add((Boolean)value); break;
                case "String":
                    AddLengthPrefixedString((String)value); break;
                case "DateTime":
                    Add((DateTime)value); break;
            }
        }

        #endregion

        /// <summary>
        /// Decode the data from a byte array to the local property list
        /// </summary>
        /// <param name="data"></param>
        internal void DecodeData(byte[] data)
        {
            var br = new BinaryReader(new MemoryStream(data, true));
            DecodeData(br);
        }

        /// <summary>
        /// Decode the data from a binary reader and add the values to the local property list
        /// </summary>
        /// <param name="br"></param>
        internal void DecodeData(BinaryReader br, int? queryIdentifier = null)
        {
            // The first byte is the property count, so at most 255 properties. With a count of
            // zero the existing Properties list is kept.
            var count = br.ReadByte();

            if (count > 0)
            {
                Properties = new List<MelletorPropertyValue>(count);

                for (var i = 0; i < count; i++)
                {
                    MelletorPropertyValue prop;

                    // Each value is read in sequence from the same reader, so the order of the
                    // properties must match the order on the wire.
                    prop = MelletorPropertyValue.Create(br, queryIdentifier);

                    Properties.Add(prop);
                }
            }
        }

        /// <summary>
        /// Same as the other DecodeData, but each value is decoded using the supplied property
        /// types and record size.
        /// </summary>
        internal void DecodeData(System.IO.BinaryReader br, IList<MelletorPropertyType> properties, ushort recordSize)
        {
            var count = br.ReadByte();

            if (count > 0)
            {
                Properties = new List<MelletorPropertyValue>(count);

                for (var i = 0; i < count; i++)
                {
                    MelletorPropertyValue prop;

                    prop = MelletorPropertyValue.Create(br, properties, recordSize);

                    Properties.Add(prop);
                }
            }
        }

    }
}
