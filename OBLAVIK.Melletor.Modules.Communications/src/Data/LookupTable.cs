using System;
using System.Collections.Generic;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// One column of a lookup table (curve): table number, column number, then the column's
    /// values as 4-byte floats. GetCurve replies with it and SetCurve sends it.
    /// </summary>
    public class LookupTable : Command
    {
        public byte TableNumber { get; set; }

        public byte Column { get; set; }

        public List<float> Values { get; set; }

        public LookupTable(byte[] data)
        {
            this.Data = data;
            this.TableNumber = data[0];
            this.Column = data[1];
            this.Values = new List<float>();
            for (int i = 2; i + 4 <= data.Length; i += 4)
            {
                this.Values.Add(BitConverter.ToSingle(data, i));
            }
        }

        public byte[] ToBytes()
        {
            this.Data = new byte[2 + 4 * this.Values.Count];
            this.Data[0] = this.TableNumber;
            this.Data[1] = this.Column;
            for (int i = 0; i < this.Values.Count; i++)
            {
                Array.Copy(BitConverter.GetBytes(this.Values[i]), 0, this.Data, 2 + 4 * i, 4);
            }
            return this.Data;
        }
    }
}
