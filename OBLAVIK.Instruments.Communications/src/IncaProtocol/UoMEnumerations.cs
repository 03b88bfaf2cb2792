/*
 * Builds a map from unit-of-measure ids to names by parsing a byte buffer of key=value entries,
 * each ended by a zero byte.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class UoMEnumerations : Dictionary<int, string>
    {
        public UoMEnumerations() { }

        public UoMEnumerations(byte[] buffer)
        {
            BinaryReader stream = new BinaryReader(new MemoryStream(buffer));

            // The first byte is skipped, and the second byte gives the number of entries.
            stream.ReadByte();

            int number_of_enums = stream.ReadByte();

            Encoding encoding = Encoding.GetEncoding(437);

            for (int iLoop = 0; iLoop < number_of_enums; ++iLoop)
            {
                StringBuilder key_builder = new StringBuilder();
                byte next_char;
                // Each key is the characters before '=', parsed as a decimal integer. A key that
                // fails to parse becomes 0.
                while ((next_char = stream.ReadByte())!= '=')
                {
                    key_builder.Append((char)next_char);
                }
                int key = 0;
                int.TryParse(key_builder.ToString(), out key);

                StringBuilder value_builder = new StringBuilder();
                // Each value runs up to a zero byte and is decoded one byte at a time with code
                // page 437. For example, "12=kPa" followed by 0 gives entry 12 mapped to kPa.
                while ((next_char = stream.ReadByte()) != 0)
                {
                    value_builder.Append(encoding.GetChars(new byte[] { next_char }));
                }
                // The indexer overwrites existing entries, so a repeated key keeps its last value.
                this[key] = value_builder.ToString();
                
            }
        }
    }
}
