/*
 * Carries optional criteria for fetching readings: download id, user, time range and instrument,
 * plus lists of sample point and channel ids.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingsQuery
    {
        public long? Downloadid { get; set; }
        public Guid? User { get; set; }
        public DateTime? FromTime { get; set; }
        public DateTime? ToTime { get; set; }
        public int? instrument { get; set; }
        public List<int> SPIdFilters { get; set; }
        public List<int> ChannelFilters { get; set; }
        
        /// <summary>
        /// Both id lists start empty rather than null, so callers can add ids straight away.
        /// </summary>
        public ReadingsQuery()
        {
            SPIdFilters = new List<int>();
            ChannelFilters = new List<int>();
        }
    }
}
