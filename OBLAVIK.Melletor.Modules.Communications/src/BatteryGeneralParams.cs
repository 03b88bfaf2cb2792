/*
 * Converts battery general parameters between properties and a fixed 20-byte layout: command code,
 * manufacture date, real-time clock and an 8-byte ASCII serial. The byte-array constructor decodes
 * a received buffer. The parameterless constructor, the property setters and ToBytes build an
 * outgoing write. Years go through BitConverter, so their byte order follows the host's
 * endianness.
 */
using System;
using System.Linq;
using System.Text;

namespace OBLAVIK.Melletor.Modules.Communications
{
    using Commands;

    namespace Data
    {
        public class BatteryGeneralParams : Command
        {

            /// <summary>
            /// Command this response is for
            /// </summary>
            public BatteryCommand Command { get; set; }

            /// <summary>
            /// Date of battery manufacture
            /// </summary>
            public DateTime ManufactureDate { get; set; }

            /// <summary>
            /// RTC this is not part of the spec but is harmless
            /// </summary>
            public DateTime RealTimeClock { get; set; }

            /// <summary>
            /// 8 Character (padded or truncated) ASCII serial number
            /// </summary>
            public string Serial { get; set; }


            public BatteryGeneralParams()
            {
                // Defaults to the write command, so a newly built instance encodes as a write when
                // ToBytes runs.
                this.Command = BatteryCommand.WriteGeneralParameters;
            }

            /// <summary>
            /// The buffer layout is: command at 0, manufacture year at 1-2, month and day at 3-4,
            /// clock year at 5-6, then month, day, hour, minute and second at 7-11, and serial at
            /// 12-19. Out-of-range date fields make the DateTime constructor throw. A buffer
            /// shorter than 12 bytes fails on indexing, while a short serial section just yields
            /// fewer characters.
            /// </summary>
            public BatteryGeneralParams(byte[] data)
            {
                this.Command = (BatteryCommand)data[0];

                ushort year = BitConverter.ToUInt16(data, 1);
                byte month = data[3];
                byte day = data[4];
                this.ManufactureDate = new DateTime(year, month, day, 0, 0, 0);

                year = BitConverter.ToUInt16(data, 5);
                month = data[7];
                day = data[8];
                byte hour = data[9];
                byte minute = data[10];
                byte second = data[11];
                this.RealTimeClock = new DateTime(year, month, day, hour, minute, second);

                byte[] serial = data.Skip(12).Take(8).ToArray();
                var tmp = Encoding.ASCII.GetString(serial);
                // Nothing trims the string, so NUL padding written by ToBytes comes back as part
                // of Serial.
                this.Serial = tmp;
            }

            public byte[] ToBytes()
            {
                // 20 bytes, matching the offsets read by the byte-array constructor; each call
                // replaces Data.
                this.Data = new byte[1 + 2 + 1 + 1 + 2 + 1 + 1 + 3 + 8];

                this.Data[0] = (byte)this.Command;

                // The year is narrowed to ushort and written low byte first on little-endian
                // hosts.
                Array.Copy(BitConverter.GetBytes((ushort)this.ManufactureDate.Year), 0, this.Data, 1, 2);
                this.Data[3] = (byte)this.ManufactureDate.Month;
                this.Data[4] = (byte)this.ManufactureDate.Day;

                Array.Copy(BitConverter.GetBytes((ushort)this.RealTimeClock.Year), 0, this.Data, 5, 2);
                this.Data[7] = (byte)this.RealTimeClock.Month;
                this.Data[8] = (byte)this.RealTimeClock.Day;
                this.Data[9] = (byte)this.RealTimeClock.Hour;
                this.Data[10] = (byte)this.RealTimeClock.Minute;
                this.Data[11] = (byte)this.RealTimeClock.Second;

                // Serials shorter than 8 characters are padded with NULs, and only the first 8
                // bytes are copied. Non-ASCII characters become '?' under ASCII encoding.
                var serial = Encoding.ASCII.GetBytes(this.Serial.PadRight(8, '\0'));
                Array.Copy(serial, 0, this.Data, 12, 8);

                return this.Data;
            }
        }
    }
}
