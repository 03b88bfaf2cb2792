/*
 * Joins a sample point's columns with a route item's columns in one fully nullable flat row with
 * no navigations.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class RouteSp
    {
        public long? Id { get; set; }
        public long? SamplePointId { get; set; }
        public long? DateModifiedUtcLow32 { get; set; }
        public long? DateModifiedUtcHigh32 { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public long? FlowDeviceTypeId { get; set; }
        public long? SamplePointTypeId { get; set; }
        public long? DeviceInfoId { get; set; }
        public long? PumpRuntime { get; set; }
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
        /// Unlike on SamplePoints, ParentTlgid is nullable here.
        /// </summary>
        public long? ParentTlgid { get; set; }
        public long? ParentSlgid { get; set; }
        /// <summary>
        /// LastRead is kept as a raw byte array, as on SamplePoints.
        /// </summary>
        public byte[] LastRead { get; set; }
        /// <summary>
        /// The route item's columns start here. Id1 and SamplePointId1 are that item's own Id and
        /// SamplePointId, kept apart from the sample point's same-named fields above.
        /// </summary>
        public long? Id1 { get; set; }
        public long? RouteId { get; set; }
        public long? Sequence { get; set; }
        public long? SamplePointId1 { get; set; }
        public long? ReadingsStored { get; set; }
    }
}
