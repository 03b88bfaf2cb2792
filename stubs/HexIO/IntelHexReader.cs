// Stand-in for the HexIO package (not served here): reads the data records of an Intel HEX file
// (module firmware), with their absolute addresses. Record types 00 (data), 01 (end of file),
// 02 (extended segment address) and 04 (extended linear address) are read; 03 and 05 (start
// addresses) are skipped. A record whose checksum fails throws.
using System;
using System.Collections.Generic;
using System.IO;

namespace HexIO
{
    public class IntelHexReader
    {
        private readonly TextReader reader;
        private uint baseAddress;
        private bool ended;

        public IntelHexReader(Stream stream)
        {
            this.reader = new StreamReader(stream);
        }

        /// <summary>
        /// Reads up to the next data record. Returns false at the end-of-file record or the end
        /// of the stream.
        /// </summary>
        public bool Read(out uint address, out IList<byte> data)
        {
            address = 0;
            data = null;
            string line;
            while (!this.ended && (line = this.reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                    throw new FormatException($"Not an Intel HEX record: {line}");

                byte[] record = Convert.FromHexString(line.Substring(1));
                if (record.Length != 5 + record[0])
                    throw new FormatException($"Record length does not match its byte count: {line}");

                byte sum = 0;
                foreach (byte b in record)
                    sum += b;
                if (sum != 0)
                    throw new FormatException($"Record checksum error: {line}");

                ushort offset = (ushort)((record[1] << 8) | record[2]);
                byte[] payload = new byte[record[0]];
                Array.Copy(record, 4, payload, 0, payload.Length);

                switch (record[3])
                {
                    case 0x00:
                        address = this.baseAddress + offset;
                        data = payload;
                        return true;
                    case 0x01:
                        this.ended = true;
                        break;
                    case 0x02:
                        this.baseAddress = (uint)((payload[0] << 8) | payload[1]) << 4;
                        break;
                    case 0x04:
                        this.baseAddress = (uint)((payload[0] << 8) | payload[1]) << 16;
                        break;
                }
            }
            return false;
        }
    }
}
