/*
 * Lists the fixed data type codes 0 to 8 that SamplePointPropertyValue.PropertyDataTypeId is set
 * from, and also describes one data type by id, description and a generic flag.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class PropertyDataType
    {
        public const int Integer = 0;

        public const int Float = 1;

        public const int Flag = 2;

        public const int Text = 3;

        public const int Option = 4;

        public const int Alarm = 5;

        public const int Target = 6;

        public const int FlowDeviceType = 7;

        public const int Question = 8;

        public int Id { get; set; }
        public string Description { get; set; }
        public bool IsGeneric { get; set; }
    }
}
