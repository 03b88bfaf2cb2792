/*
 * Holds one reading taken at a sample point: sample point and site ids and labels, position and
 * pipe and orifice sizes, timestamps, the channel values and question answers recorded, and the
 * download session it came in.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class Reading
    {
        public int SamplePointId { get; set; }
        public string SamplePointLabel { get; set; }
        public int SiteId { get; set; }
        public string SiteLabel { get; set; }
        /// <summary>
        /// Id is a long, matching ReadingValue.ReadingId and ReadingTagActivity.TaggedReadingsIds.
        /// </summary>
        public long Id { get; set; }
        public bool Isdeleted { get; set; }

        public System.DateTime TimeStamp { get; set; }
        public List<ReadingValue> Values { get; set; }
        public List<Answer> Answers { get; set; }
        /// <summary>
        /// The GNSS time is nullable, unlike TimeStamp, so a reading may have none.
        /// </summary>
        public DateTime? GNSSTimeStamp { get; set; }
        public ReadingDownloadActivity DownloadSession { get; set; }
        public int ParentSLGId { get; set; }
        public string Description { get; set; }
        public int FlowDeviceTypeID { get; set; }
        public int SamplePointTypeID { get; set; }

        public int PumpRuntime { get; set; }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double PipeDiameter { get; set; }
        public double OrificeDiameter { get; set; }
        public bool RequireSystemPressure { get; set; }
        public bool RequireH2S { get; set; }
    }
}
