/*
 * Describes one sample point: its label, flow device and point types, location, pipe and orifice
 * diameters, and which extra inputs are required. It sits under a top-level group and an optional
 * second-level group, and holds its readings, answers, route places and question usages.
 */
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class SamplePoints
    {
        /// <summary>
        /// All four collections start empty, so children can be added to a new point before any
        /// load.
        /// </summary>
        public SamplePoints()
        {
            Answers = new HashSet<Answers>();
            ReadingMaster = new HashSet<ReadingMaster>();
            RouteItems = new HashSet<RouteItems>();
            SpquestionUsage = new HashSet<SpquestionUsage>();
        }

        public long Id { get; set; }
        /// <summary>
        /// Id is the key; SamplePointId is a separate nullable value, and nothing here makes it
        /// equal Id.
        /// </summary>
        public long? SamplePointId { get; set; }
        public long? DateModifiedUtcLow32 { get; set; }
        public long? DateModifiedUtcHigh32 { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public long FlowDeviceTypeId { get; set; }
        public long SamplePointTypeId { get; set; }
        public long? DeviceInfoId { get; set; }
        public long PumpRuntime { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Altitude { get; set; }
        public double? PipeDiameter { get; set; }
        public double? OrificeDiameter { get; set; }
        public long? RequireBoreholeFlow { get; set; }
        public long? RequireSystemPressure { get; set; }
        public long? RequireRelPressure { get; set; }
        public long? RequireH2s { get; set; }
        public long? GaMode { get; set; }
        public long? RequireTemp { get; set; }
        public long? IsDeleted { get; set; }
        /// <summary>
        /// ParentTlgid is required while ParentSlgid may be null, so every point names a top-level
        /// group but the second level is optional.
        /// </summary>
        public long ParentTlgid { get; set; }
        public long? ParentSlgid { get; set; }
        public byte[] LastRead { get; set; }

        public virtual SecondLevelGroup ParentSlg { get; set; }
        public virtual TopLevelGroup ParentTlg { get; set; }
        public virtual ICollection<Answers> Answers { get; set; }
        public virtual ICollection<ReadingMaster> ReadingMaster { get; set; }
        public virtual ICollection<RouteItems> RouteItems { get; set; }
        public virtual ICollection<SpquestionUsage> SpquestionUsage { get; set; }
    }
}
