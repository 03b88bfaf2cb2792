/*
 * Describes one measurement channel of the instrument: its number, data type, scale factor, units
 * and name. A channel can be built from explicit values or read from a binary channel record.
 * DecodeIncaString turns the instrument's single-byte text into a .NET string. ValueNames can be
 * set only from inside the assembly and stays null until then.
 */
using System.IO;
using System.Text;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class IncaChannel
    {
        public byte Number { get; set; }
        public ChannelDataTypes DataType { get; set; }
        public sbyte ScaleFactor { get; set; }
        public byte DisplayUoM { get; set; }
        public byte InternalUoM { get; set; }
        public string Name { get; set; }
        public EnumLabelList ValueNames { get; internal set; }
        public IncaChannel(byte number, string name, ChannelDataTypes dataType, sbyte scaleFactor, byte displayUoM, byte internalUoM)
        {
            this.Number = number;
            this.Name = name;
            this.DataType = dataType;
            this.ScaleFactor = scaleFactor;
            this.DisplayUoM = displayUoM;
            this.InternalUoM = internalUoM;
        }

        /// <summary>
        /// The record order is number, type, signed scale factor, unit, then a name of up to 12
        /// bytes. Only one unit byte is read, so DisplayUoM starts out equal to InternalUoM.
        /// </summary>
        public IncaChannel(BinaryReader reader)
        {
            this.Number = reader.ReadByte();
            this.DataType = (ChannelDataTypes)reader.ReadByte();
            this.ScaleFactor = reader.ReadSByte();
            this.InternalUoM = reader.ReadByte();
            this.DisplayUoM = this.InternalUoM;
            this.Name = DecodeIncaString(reader, 12);
        }

        public static string DecodeIncaString(BinaryReader reader, int maxLength)
        {
            byte c;

            StringBuilder name = new StringBuilder(maxLength);

            // Stops after maxLength bytes or at a zero byte. A short name leaves the reader just
            // past its zero byte, not at the end of the field.
            while (maxLength-- > 0)
            {
                c = reader.ReadByte();
                if (c == 0)
                {
                    break;
                }

                // Three byte values map to symbols; for example, 'C','O',0xFE,0 gives CO₂. Every
                // other byte becomes the char with the same code.
                if (c == 0xB0)
                {
                    name.Append('°');
                }
                else if (c == 0xFE)
                {
                    name.Append('₂');
                }
                else if (c == 0xFF)
                {
                    name.Append('₄');
                }
                else
                {
                    name.Append((char)c);
                }

            }

            return name.ToString();
        }

    }


}
