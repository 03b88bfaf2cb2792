/*
 * Stores one property value of a sample point, typed by PropertyTypeId and PropertyDataTypeId;
 * Value may hold any object, and for alarms and questions it holds JSON text.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class SamplePointPropertyValue
    {
        public int Id { get; set; }
        public int PropertyTypeId { get; set; }
        public int PropertyDataTypeId { get; set; }
        public object Value { get; set; }
    }
}
