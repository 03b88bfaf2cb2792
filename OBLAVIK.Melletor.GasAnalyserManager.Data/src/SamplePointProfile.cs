/*
 * Defines a template of properties from which SamplePoint's profile constructor builds a new
 * sample point's entries, one entry for each property listed.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class SamplePointProfile
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public DateTime TimeCreatedUTC { get; set; }
        public DateTime? TimeModifiedUTC { get; set; }
        public List<SamplePointProperty> PropertyList { get; set; }
    }
}
