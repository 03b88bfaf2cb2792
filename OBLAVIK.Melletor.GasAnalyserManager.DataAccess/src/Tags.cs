/*
 * One tag value within a tag activity. TagDataType pairs with TagDataTypeNavigation, whose type is
 * TagTypes. The value may sit in StringValue, NumberValue or IntValue.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class Tags
    {
        public int Id { get; set; }
        public int TagActivity { get; set; }
        public int TagDataType { get; set; }
        public string StringValue { get; set; }
        public double? NumberValue { get; set; }
        public int? IntValue { get; set; }

        public virtual TagActivities TagActivityNavigation { get; set; }
        public virtual TagTypes TagDataTypeNavigation { get; set; }
    }
}
