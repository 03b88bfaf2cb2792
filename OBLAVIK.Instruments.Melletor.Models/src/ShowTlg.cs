/*
 * Has the same columns as SamplePoints, but every one is nullable and there are no navigations, so
 * it reads as a flat row.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ShowTlg
    {
        public long? Id { get; set; }
        public long? SamplePointId { get; set; }
        /// <summary>
        /// The modified time is split over a low column and a high column, both nullable here.
        /// </summary>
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
        /// ParentTlgid, which is required on SamplePoints, can be null here, so moving a row into
        /// SamplePoints needs a value for it.
        /// </summary>
        public long? ParentTlgid { get; set; }
        public long? ParentSlgid { get; set; }
        /// <summary>
        /// LastRead stays a raw byte array with no conversion.
        /// </summary>
        public byte[] LastRead { get; set; }
    }
}
