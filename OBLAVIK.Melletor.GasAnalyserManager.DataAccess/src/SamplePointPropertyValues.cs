/*
 * Holds one property value for a sample point in one of three slots: StringValue, NumberValue as a
 * double, or IntValue as an int. Nothing in this class limits a row to one filled slot.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class SamplePointPropertyValues
    {
        public int Id { get; set; }
        public int SamplePointId { get; set; }
        public int SamplePointPropertyTypeId { get; set; }
        public string StringValue { get; set; }
        public double? NumberValue { get; set; }
        public int? IntValue { get; set; }

        public virtual SamplePoints SamplePoint { get; set; }
        public virtual SamplePointPropertyTypes SamplePointPropertyType { get; set; }
    }
}
