/*
 * Converts between a nullable DateTime and the instrument's six-byte form: hour, minute, second,
 * day, month and years after 2000. Bytes that do not form a valid value leave the time null
 * instead of throwing.
 */
using System;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class IncaDateTime
    {
        internal DateTime? dateTime;

        public IncaDateTime(byte[] dt)
        {
            try
            {
                // Month and year bytes that are both 0xFF mark a time-only value, which is placed
                // on a fixed base day.
                if (dt[5]==0xff & dt[4]==0xff)
                {
                    this.dateTime = new DateTime(2000, 1, 1, dt[0], dt[1], dt[2]);
                    return;
                }
                // A year byte below 8 leaves the value null. The catch also swallows arrays that
                // are too short and fields that are out of range.
                if (dt[5]>=8)
                {
                    this.dateTime = new DateTime(dt[5] + 2000, dt[4], dt[3], dt[0], dt[1], dt[2]);
                }
            }
            catch
            {
            }
        }
        public IncaDateTime(DateTime? time)
        {
            this.dateTime = time;
        }

        public byte[] ToArray()
        {
            // A null time encodes as six zero bytes.
            byte[] data = new byte[6];
            if (this.dateTime.HasValue)
            {
                data[0] = (byte)this.dateTime.Value.Hour;
                data[1] = (byte)this.dateTime.Value.Minute;
                data[2] = (byte)this.dateTime.Value.Second;
                data[3] = (byte)this.dateTime.Value.Day;
                data[4] = (byte)this.dateTime.Value.Month;
                data[5] = (byte)(this.dateTime.Value.Year - 2000);
            }

            return data;
        }

        /// <summary>
        /// dt itself must not be null, because its field is read directly.
        /// </summary>
        public static implicit operator DateTime?(IncaDateTime dt)
        {
            if (dt.dateTime.HasValue)
            {
                return dt.dateTime;
            }
            else
            {
                return null;
            }

        }
    }
}
