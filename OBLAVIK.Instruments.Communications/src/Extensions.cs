/*
 * Byte-order and raw field helpers for BinaryReader, BinaryWriter, integers, strings and DateTime.
 * Big-endian reads take a fixed byte count, reverse it and convert it with BitConverter.
 * Big-endian writes reverse BitConverter output. Other helpers pack or split integers by byte,
 * write fixed-width or null-terminated single-byte strings, and convert times to Unix seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace OBLAVIK.Instruments.Communications
{
    public static class Extensions
    {
        /// <summary>
        /// Reverses the array in place and returns the same array, so the caller's bytes are
        /// changed.
        /// </summary>
        public static byte[] Reverse(this byte[] b)
        {
            Array.Reverse(b);
            return b;
        }
        public static UInt16 ReadUInt16BE(this BinaryReader binRdr)
        {
            // Reversing the big-endian pair gives the order BitConverter expects on a
            // little-endian machine. Bytes 0x01 0x02 give 258.
            return BitConverter.ToUInt16(binRdr.ReadBytesRequired(2).Reverse(), 0);
        }

        public static Int16 ReadInt16BE(this BinaryReader binRdr)
        {
            return BitConverter.ToInt16(binRdr.ReadBytesRequired(2).Reverse(), 0);
        }

        public static UInt32 ReadUInt32BE(this BinaryReader binRdr)
        {
            return BitConverter.ToUInt32(binRdr.ReadBytesRequired(4).Reverse(), 0);
        }

        public static Int32 ReadInt32BE(this BinaryReader binRdr)
        {
            return BitConverter.ToInt32(binRdr.ReadBytesRequired(4).Reverse(), 0);
        }

        public static float ReadSingleBE(this BinaryReader binRdr)
        {
            return BitConverter.ToSingle(binRdr.ReadBytesRequired(4).Reverse(), 0);
        }

        /// <summary>
        /// Throws EndOfStreamException instead of returning a short array, so the big-endian
        /// readers always convert a full value.
        /// </summary>
        public static byte[] ReadBytesRequired(this BinaryReader binRdr, int byteCount)
        {
            var result = binRdr.ReadBytes(byteCount);

            if (result.Length != byteCount)
                throw new EndOfStreamException(string.Format("{0} bytes required from stream, but only {1} returned.", byteCount, result.Length));

            return result;
        }



        /// <summary>
        /// The incoming value is ignored. Bytes 0x12, 0x34, 0x56, 0x78 give 0x12345678.
        /// </summary>
        public static uint FromBytes(this uint i, byte hihi, byte hilo, byte lohi, byte lolo)
        {
            i = (uint)lolo;
            i += ((uint)lohi << 8);
            i += ((uint)hilo << 16);
            i += ((uint)hihi << 24);
            return i;
        }
        /// <summary>
        /// The incoming value is ignored. 0x12 and 0x34 give 0x1234.
        /// </summary>
        public static ushort FromBytes(this ushort i, byte highByte, byte lowByte)
        {
            i = (ushort)(highByte << 8);
            i += lowByte;
            return i;
        }
        /// <summary>
        /// Splits a value into its two bytes: 0x1234 gives hi 0x12 and lo 0x34.
        /// </summary>
        public static void ToBytes(this ushort i, ref byte hi, ref byte lo)
        {
            lo = (byte)i;
            hi = (byte)(((i - lo) >> 8));
        }
        /// <summary>
        /// Writes each char as one byte, then pads with zero bytes up to length. "AB" with length 4
        /// writes 41 42 00 00. A longer string is written in full with no padding.
        /// </summary>
        public static void Write(this BinaryWriter writer, string str, int length)
        {           
            foreach(char c in str)
            {
                writer.Write((byte)c);
                length--;
            }
            while(length-- > 0)
                writer.Write((byte)0);
        }
        /// <summary>
        /// Writes the value in the chosen wire form. Any other CommunicationDataTypes value writes
        /// nothing.
        /// </summary>
        public static void Write(this BinaryWriter writer, CommunicationDataTypes deviceDataDevice, object value)
        {
            switch (deviceDataDevice)
            {
                case CommunicationDataTypes.Byte:
                    // Values are converted to int first, so a boxed byte, ushort or int is
                    // accepted.
                    writer.Write((byte)Convert.ToInt32(value));
                    break;
                case CommunicationDataTypes.UInt16:
                    // Truncated to 16 bits and written little-endian by BinaryWriter.
                    writer.Write((UInt16)Convert.ToInt32(value));
                    break;
                // Each char is written as one byte, followed by a zero terminator.
                case CommunicationDataTypes.AnsiStringNullTerminated:
                    string str = (string)value;
                    foreach (char c in str)
                    {
                        writer.Write((byte)c);
                    }
                    writer.Write((byte)0);
                    break;
                

            }
        }

        /// <summary>
        /// GetBytes returns a new array, so reversing it in place changes nothing the caller holds.
        /// </summary>
        public static void WriteBEInt16(this BinaryWriter writer, Int16 value)
        {
            writer.Write(BitConverter.GetBytes(value).Reverse());
        }
        public static void WriteBEUInt16(this BinaryWriter writer, UInt16 value)
        {
            writer.Write(BitConverter.GetBytes(value).Reverse());
        }
        
        public static void WriteBEInt32(this BinaryWriter writer, Int32 value)
        {
            writer.Write(BitConverter.GetBytes(value).Reverse());
        }


        /// <summary>
        /// Returns the text before the first null character, or the whole string if it has none.
        /// </summary>
        public static string TrimAtNullTerminator(this string v)
        {
            int i = v.IndexOf('\0');
            // A null at index 0 gives an empty string.
            if (i >= 0)
            {
                return v.Substring(0, i);
            }
            return v;
        }


        /// <summary>
        /// The cast drops fractional seconds.
        /// </summary>
        public static ulong ToSecondsSince1970(this DateTime time)
        {
            return (ulong)(time - DateTime.UnixEpoch).TotalSeconds;
        }
        /// <summary>
        /// A null time gives 0.
        /// </summary>
        public static ulong ToSecondsSince1970(this DateTime? time)
        {
            if(time.HasValue== false)
                return 0;
            return (ulong)(time - DateTime.UnixEpoch).GetValueOrDefault().TotalSeconds;
        }

    }
}
