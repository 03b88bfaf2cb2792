/*
 * Reads an event log file made of a 32-byte header followed by fixed 64-byte record slots used as
 * a ring. DecodeFile checks the header signature and takes the current slot index from the header.
 * It then reads from that slot to the end of the file, wraps to the first slot, and stops on
 * returning to the starting slot. Each EventLogRecord consumes exactly 64 bytes from the shared
 * BinaryReader, which keeps the slot arithmetic aligned. Payload items and the timestamp are
 * decoded as far as they parse, and failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public class EventLogFile
    {
        public static List<EventLogRecord> DecodeFile(string filename)
        {
            var records = new List<EventLogRecord>();
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                using (var br = new BinaryReader(fs))
                {
                    // Seven bytes are read, but only the first six are compared with
                    // expectedHeader.
                    var header = br.ReadBytes(7);
                    for (int i = 0; i < 6; i++)
                    {
                        if (expectedHeader[i] != header[i])
                            throw new Exception("Invalid Header");
                    }
                    br.ReadByte();
                    var recordCount = br.ReadUInt16();
                    var currentRecordCount = br.ReadUInt16();
                    var totalRecordLength = br.ReadUInt16();
                    // The header fields add up to 7 + 1 + 2 + 2 + 2 + 17 + 1 = 32 bytes, which is
                    // where the first record slot begins.
                    br.ReadBytes(17);
                    var flags = br.ReadByte();

                    // Reading starts at the slot given by currentRecordCount; for example, a value
                    // of 3 gives 32 + 3 * 64 = 224.
                    fs.Position = 32 + (currentRecordCount * 64);
                    var firstPosition = 32 + (currentRecordCount * 64);
                    do
                    {
                        // This check runs before each read, so reaching the exact end of the file
                        // wraps to offset 32 instead of reading past it.
                        if (fs.Position >= fs.Length)
                            fs.Position = 32;
                        var record = new EventLogRecord(br);
                        records.Add(record);
                    } while (fs.Position != firstPosition);
                }
            }
            return records;
        }

        static readonly byte[] expectedHeader = new byte[] { 69, 86, 84, 76, 79, 71 };
    }

    public class EventLogRecord
    {
        public ushort RecordNumber { get; set; }
        public byte ErrorCode { get; set; }
        public EventCodes EventCode { get; set; }
        public byte TaskId { get; set; }
        public EventTypes EventType { get; set; }
        public DateTime TimeStamp { get; set; }

        public List<Object> Data { get; set; }

        /// <summary>
        /// Each record is a 14-byte fixed part followed by a 50-byte payload that is always read
        /// whole. The caller's stream therefore advances 64 bytes even when payload decoding stops
        /// early.
        /// </summary>
        public EventLogRecord(BinaryReader br)
        {
            this.RecordNumber = br.ReadUInt16();
            this.ErrorCode = br.ReadByte();
            this.EventCode = (EventCodes)br.ReadByte();
            this.TaskId = br.ReadByte();
            this.EventType = (EventTypes)br.ReadByte();

            var year = br.ReadUInt16();
            var month = br.ReadByte();
            var day = br.ReadByte();
            var hour = br.ReadByte();
            var minute = br.ReadByte();
            var second = br.ReadByte();
            var dataCount = br.ReadByte();

            var data = br.ReadBytes(50);
            // When dataCount is zero, Data stays null rather than becoming an empty list.
            if (dataCount > 0)
            {
                this.Data = new List<object>();
            }

            // This counts the payload bytes left. It only bounds the STRING loop; the other cases
            // rely on the MemoryStream throwing at its end.
            var length = 50;

            // Reading past the 50 payload bytes throws, and the exception is swallowed here, so
            // items already added are kept and the rest are dropped.
            try
            {
                using (var ms = new MemoryStream(data))
                {
                    using (var db = new BinaryReader(ms))
                    {
                        while (dataCount > 0)
                        {
                            dataCount--;
                            var type = (LogDataTypes)db.ReadByte();
                            length--;
                            switch (type)
                            {
                                case LogDataTypes.BYTE:
                                    this.Data.Add(db.ReadByte());
                                    length--;
                                    break;
                                case LogDataTypes.DOUBLE:
                                    this.Data.Add(db.ReadDouble());
                                    length -= 8;
                                    break;
                                case LogDataTypes.FLOAT:
                                    this.Data.Add(db.ReadSingle());
                                    length -= 4;
                                    break;
                                case LogDataTypes.UINT16:
                                    this.Data.Add(db.ReadUInt16());
                                    length -= 2;
                                    break;
                                case LogDataTypes.UINT32:
                                    this.Data.Add(db.ReadUInt32());
                                    length -= 4;
                                    break;
                                // Bytes are read until a zero terminator or until the payload
                                // budget runs out. Each byte becomes the char with the same code
                                // value, with no UTF-8 decoding.
                                case LogDataTypes.STRING:
                                    var sb = new StringBuilder();
                                    do
                                    {
                                        var c = db.ReadByte();
                                        length--;
                                        if (c == 0)
                                            break;
                                        sb.Append((Char)c);
                                    } while (length > 0);

                                    this.Data.Add(sb.ToString());
                                    break;
                                default:
                                    // Any other type byte is read as a one-byte length followed by
                                    // that many UTF-8 bytes.
                                    var len = db.ReadByte();
                                    var str = db.ReadBytes(len);
                                    this.Data.Add(Encoding.UTF8.GetString(str));
                                    length--;
                                    length -= len;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            try
            {
                // Years outside 2000 to 3000 become 2000, and hours above 23 become 0. Other
                // invalid parts, such as month 0, make the DateTime constructor throw; that is
                // caught and TimeStamp keeps its default value.
                if (year < 2000 || year > 3000)
                    year = 2000;
                if (hour > 23)
                    hour = 0;
                this.TimeStamp = new DateTime(year, month, day, hour, minute, second);
            }
            catch { }
        }

        public override string ToString()
        {
            return String.Format("{0}: {1}: ErrorCode:{2}, Task:{3}, Type:{4}",
                this.RecordNumber, this.TimeStamp, this.ErrorCode, this.TaskId, this.EventType);
        }
    }
}
