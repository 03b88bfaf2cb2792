/*
 * Provides a fixed table of 38 time zones, ids 0 to 37, each with a UTC offset and a
 * daylight-saving adjustment in minutes plus a display label. GetById searches the table by Id,
 * and List hands out the table itself. TimeZone is the plain record each entry is built from.
 */
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public static class TimeZones
    {
        /// <summary>
        /// Offsets are written as hours times 60 plus or minus minutes, so -9*60-30 is -570 for
        /// -09:30 and 12*60+45 is 765 for +12:45. Negative values are behind UTC, matching the sign
        /// in each label. Each entry's Id equals its position in the array. DSTOffsetMinutes is 60
        /// in every entry except id 32, which uses 30. Ids 30 and 31 share the offset 600 but stay
        /// separate entries.
        /// </summary>
        private static TimeZone[] tz = new TimeZone[]
        {
            //ID  (UTCOFFSET Min)
            new TimeZone(0, -12*60, 60, "-12:00 US Minor Outlying Islands"),
            new TimeZone(1, -11*60, 60, "-11:00 Samoa,Niue"),
            new TimeZone(2, -10*60, 60, "-10:00 Hawaii,Cook Islands"),
            new TimeZone(3, -9*60-30, 60, "-09:30 Marquesas Islands"),
            new TimeZone(4, -9*60, 60, "-09:00 Alaska"),
            new TimeZone(5, -8*60, 60, "-08:00 Pacific Time,Tijuana"),
            new TimeZone(6, -7*60, 60, "-07:00 Mountain Time,Chihuahua"),
            new TimeZone(7, -6*60, 60, "-06:00 Central America,Central Time"),
            new TimeZone(8, -5*60, 60, "-05:00 Eastern Time,Bahamas,Amazonas"),
            new TimeZone(9, -4*60, 60, "-04:00 Atlantic Time,Brasil"),
            new TimeZone(10,-3*60-30, 60, "-03:30 Newfoundland,Labrador"),
            new TimeZone(11,-3*60, 60, "-03:00 Brasilia,Buenos Aires,Greenland"),
            new TimeZone(12,-2*60, 60, "-02:00 Mid-Atlantic"),
            new TimeZone(13,-60, 60, "-01:00 Cape Verde,Azores"),
            new TimeZone(14,0, 60, "+00:00 London,Dublin,West Africa, Canaries"),
            new TimeZone(15, 1*60, 60, "+01:00 European,Congo,Nigeria,Chad"),
            new TimeZone(16, 2*60, 60, "+02:00 Amman,Athens,Cairo,Minsk,South Africa"),
            new TimeZone(17, 3*60, 60, "+03:00 Baghdad,Moscow,Doha"),
            new TimeZone(18, 3*60+30, 60, "+03:30 Tehran"),
            new TimeZone(19, 4*60, 60, "+04:00 Abu Dhabi,Baku,Tbilisi"),
            new TimeZone(20, 4*60+30, 60, "+04:30 Kabul"),
            new TimeZone(21, 5*60, 60, "+05:00 Yekaterinburg,Islamabad"),
            new TimeZone(22, 5*60+30, 60, "+05:30 Sri Lanka,India"),
            new TimeZone(23, 5*60+45, 60, "+05:45 Nepal"),
            new TimeZone(24, 6*60, 60, "+06:00 Almaty,Astana"),
            new TimeZone(25, 6*60+30, 60, "+06:30 Yangon"),
            new TimeZone(26, 7*60, 60, "+07:00 Bangkok,Krasnoyarsk"),
            new TimeZone(27, 8*60, 60, "+08:00 Beijing,Kuala Lumpur,Perth,Taipei"),
            new TimeZone(28, 9*60, 60, "+09:00 Tokyo,Korea"),
            new TimeZone(29, 9*60+30, 60, "+09:30 Adelaide,Darwin"),
            new TimeZone(30, 10*60, 60,"+10:00 Brisbane,Melbourne,Guam"),
            new TimeZone(31, 10*60, 60,"+10:00 Vladivostok"),
            new TimeZone(32, 10*60+30, 30, "+10:30 Lord Howe Island(Aus)"),
            new TimeZone(33, 11*60, 60, "+11:00 Vanuatu,Micronesia,PNG"),
            new TimeZone(34, 12*60, 60, "+12:00 New Zealand,Fiji"),
            new TimeZone(35, 12*60+45, 60, "+12:45 Chatham Islands(NZ)"),
            new TimeZone(36, 13*60, 60,"+13:00 Kiribati,Samoa,Tonga"),
            new TimeZone(37, 14*60, 60,"+14:00 UTC"),
        };

        public static TimeZone GetById(int id)
        {
            // Linear search; an id with no entry, such as 38 or -1, gives null, so callers must
            // check the result before use.
            return tz.FirstOrDefault(q => q.Id == id);
        }

        /// <summary>
        /// Returns the static array itself, not a copy, so a caller that replaces an element or
        /// changes an entry's properties changes what every later GetById and List call sees.
        /// </summary>
        public static TimeZone[] List
        {
            get
            {
                return tz;
            }
        }
    }

    /// <summary>
    /// Plain record of one zone; every property has a public setter, and the only constructor needs
    /// all four values.
    /// </summary>
    public class TimeZone
    {
        /// <summary>
        /// Gets the primary Key
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets the UTC offset time in Minutes
        /// </summary>
        public int UTCOffsetMinutes { get; set; }

        /// <summary>
        /// Gets the amount of time in minutes to adjust from UTCOffsetMinutes during Daylight Savings Time
        /// </summary>
        public int DSTOffsetMinutes { get; set; }

        /// <summary>
        /// Gets the description of the time zone
        /// </summary>
        public string Description { get; set; }

        public TimeZone(int id, int utcOffsetMinutes, int dstOffsetMinutes, string description)
        {
            Id = id;
            UTCOffsetMinutes = utcOffsetMinutes;
            DSTOffsetMinutes = dstOffsetMinutes;
            Description = description;
        }
    }
}
