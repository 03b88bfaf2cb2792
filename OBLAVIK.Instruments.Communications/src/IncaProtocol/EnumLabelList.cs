/*
 * Parses and looks up the value-name table for enumerated readings. The buffer holds a count byte
 * followed by that many zero-terminated "number=label" entries. For example, the bytes
 * 2,'1','=','O','n',0,'0','=','O','f','f',0 yield (1, On) and (0, Off). An entry whose number part
 * is not an integer is skipped, but its bytes are still consumed.
 */
using System.Collections.Generic;
using System.Text;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class EnumLabelList : List<EnumLabel>
    {
        byte enumCount;
        const int SIZEOFRECORD = 16;

        public EnumLabelList()
        {
        }
        public EnumLabelList(byte[] cp, int len)
        {
            int idx = 0;
            int numChars;
            int maxLen = cp.Length;

            this.enumCount = cp[idx++];
            for (int i = 0; i < enumCount; i++)
            {
                numChars = 0;
                // Scans the key up to '=' or a zero byte, and the scan stops at the end of the
                // buffer.
                while (idx + numChars < maxLen && cp[idx + numChars] != 0 && cp[idx + numChars] != '=')
                {
                    numChars++;
                }

                string x = Encoding.ASCII.GetString(cp, idx, numChars);

                numChars++; // include the terminator or equals in the total
                idx += numChars;

                int v;
                numChars = 0;
                while (idx + numChars < maxLen && cp[idx + numChars] != 0)
                {
                    numChars++;
                }

                if (int.TryParse(x, out v))
                {
                    EnumLabel e = new EnumLabel(v, Encoding.ASCII.GetString(cp, idx, numChars));
                    this.Add(e);
                }
                numChars++;
                idx += numChars;
            }
        }

        /// <summary>
        /// Hides List's positional indexer, so an int here is looked up as an ID rather than a
        /// position. Returns null when no ID matches.
        /// </summary>
        public string this[int id]
        {
            get
            {
                foreach (EnumLabel l in this)
                {
                    if (l.ID == id)
                    {
                        return l.Label;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Matches labels without regard to case, and returns -1 when no label matches.
        /// </summary>
        public int this[string valueName]
        {
            get
            {
                foreach (EnumLabel l in this)
                {
                    if (string.Compare(l.Label, valueName, true) == 0)
                    {
                        return l.ID;
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// Builds a new list that holds the same EnumLabel instances, so changing a label through
        /// either list shows in both.
        /// </summary>
        public EnumLabelList Copy()
        {
            EnumLabelList l = new EnumLabelList();
            foreach (EnumLabel e in this)
            {
                l.Add(e);
            }
            return l;
        }
    }
}
