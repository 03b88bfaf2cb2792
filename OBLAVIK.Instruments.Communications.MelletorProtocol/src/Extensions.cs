/*
 * Helpers for binary protocol fields: big-endian reads and writes built by reversing BitConverter
 * bytes, reads that fail on short input, manual packing of 16- and 32-bit values, and fixed-width,
 * length-prefixed and repeated-byte writers.
 */
using System;
using System.IO;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public static class Extensions
    {
        /// <summary>
        /// Reverses the array in place and returns that same array so calls can chain. BitConverter
        /// uses host byte order, so on a little-endian host the result is big-endian.
        /// </summary>
        public static byte[] Reverse(this byte[] b)
        {
            Array.Reverse(b);
            return b;
        }

        public static UInt16 ReadUInt16BE(this BinaryReader binRdr)
        {
            return BitConverter.ToUInt16(binRdr.ReadBytesRequired(sizeof(UInt16)).Reverse(), 0);
        }


        public static Int16 ReadInt16BE(this BinaryReader binRdr)
        {
            return BitConverter.ToInt16(binRdr.ReadBytesRequired(sizeof(Int16)).Reverse(), 0);
        }

        public static UInt32 ReadUInt32BE(this BinaryReader binRdr)
        {
            return BitConverter.ToUInt32(binRdr.ReadBytesRequired(sizeof(UInt32)).Reverse(), 0);
        }

        public static Int32 ReadInt32BE(this BinaryReader binRdr)
        {
            return BitConverter.ToInt32(binRdr.ReadBytesRequired(sizeof(Int32)).Reverse(), 0);
        }

        public static Single ReadSingleBE(this BinaryReader binRdr)
        {
            return BitConverter.ToSingle(binRdr.ReadBytesRequired(sizeof(Single)).Reverse(), 0);
        }

        

        /// <summary>
        /// BinaryReader.ReadBytes returns fewer bytes at end of stream rather than failing. This
        /// check turns a short read into EndOfStreamException, so the big-endian readers never
        /// convert partial data.
        /// </summary>
        public static byte[] ReadBytesRequired(this BinaryReader binRdr, int byteCount)
        {
            var result = binRdr.ReadBytes(byteCount);

            if (result.Length != byteCount)
                throw new EndOfStreamException(String.Format("{0} bytes required from stream, but only {1} returned.", byteCount, result.Length));

            return result;
        }

        /// <summary>
        /// The incoming value is ignored and the result comes only from the two bytes, e.g. 0x12,
        /// 0x34 gives 0x1234.
        /// </summary>
        public static UInt16 FromBytes(this UInt16 i, byte highByte, byte lowByte)
        {
            i = (UInt16) (highByte << 8);
            i = (UInt16) (i + lowByte);
            return i;
        }

        /// <summary>
        /// Splits the value into its big-endian halves, e.g. 0x1234 gives hi 0x12 and lo 0x34.
        /// </summary>
        public static void ToBytes(this UInt16 i, ref byte hi, ref byte lo)
        {
            lo = (byte) (i & 0xFF);
            hi = (byte) ((i - lo) >> 8);
        }

        /// <summary>
        /// Assembles the most significant byte first, e.g. 0x01, 0x02, 0x03, 0x04 gives 0x01020304.
        /// </summary>
        public static UInt32 FromBytes(this UInt32 i, byte hihi, byte hilo, byte lohi, byte lolo)
        {
            i = lolo;
            i += ((UInt32) lohi) << 8;
            i += ((UInt32) hilo) << 16;
            i += ((UInt32) hihi) << 24;

            return i;
        }

        /// <summary>
        /// Writes each character's low byte, then pads with zeros up to length. A string longer
        /// than length is written whole with no padding.
        /// </summary>
        public static void Write(this BinaryWriter writer, string str, int length)
        {
            foreach (var character in str)
            {
                writer.Write((byte) character);
                length--;
            }

            while (length-- > 0)
                writer.Write((byte) 0);
        }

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
        /// Writes a little-endian UInt16 character count, then one byte per character. value must
        /// not be null.
        /// </summary>
        public static void WriteLengthPrefixedString(this BinaryWriter writer, string value)
        {
            writer.Write((UInt16) value.Length);
            foreach (var character in value)
            {
                writer.Write((byte) character);
            }
        }

        public static void WriteRepeatingBytes(this BinaryWriter writer, int count, byte value)
        {
            while (count-- > 0)
                writer.Write(value);
        }

        /// <summary>
        /// Characters go through the writer's encoding, so a non-ASCII character may take several
        /// bytes while the prefix still counts characters.
        /// </summary>
        public static void WriteLengthPrefixedWideString(this BinaryWriter writer, string value)
        {
            writer.Write((UInt16) value.Length);
            foreach (var character in value)
            {
                writer.Write(character);
            }
        }
    }
}
