/*
 * Builds a snapshot of the unit's clock settings from one decoded record whose values sit at fixed
 * positions 0 to 8, so the record must have at least nine entries.
 */
using System;
using System.Collections.Generic;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public class CurrentMelletorTime
    {
        public Byte GPSValidity { get; set; }
        public DateTime GNSS_Clock { get; set; }
        public DateTime RTCC_Clock { get; set; }
        public DateTime Internal_Clock { get; set; }
        public Byte TimeZoneId { get; set; }
        public Byte DST { get; set; }
        public Byte DateFormat { get; set; }
        public Byte TimeSetFromGNSS { get; set; }
        public Byte TwelveHourClock { get; set; }

        public CurrentMelletorTime(IList<MelletorPropertyValue> record)
        {
            // Each Value is unboxed, so positions 0 and 4 to 8 must hold boxed bytes and positions
            // 1 to 3 boxed DateTimes. A null DateTime, which ReadValue returns for a zero year,
            // throws here.
            GPSValidity = (byte)record[0].Value;
            // When GPSValidity is 0, position 1 is not read and GNSS_Clock stays
            // DateTime.MinValue.
            if (GPSValidity > 0)
                GNSS_Clock = (DateTime)record[1].Value;
            RTCC_Clock = (DateTime)record[2].Value;
            Internal_Clock = (DateTime)record[3].Value;
            TimeZoneId = (byte)record[4].Value;
            DST = (byte)record[5].Value;
            DateFormat = (byte)record[6].Value;
            // Position 7 feeds TwelveHourClock and position 8 feeds TimeSetFromGNSS, the reverse
            // of the order the properties are declared in.
            TwelveHourClock = (byte)record[7].Value;
            TimeSetFromGNSS = (byte) record[8].Value;
        }

    }
}
