/*
 * Integer codes, numbered from 0, for the kinds of data a property value can hold; they are
 * separate from the PropertyTypes codes.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers
{
    public static class PropertyDataTypes
    {
        public const int Integer = 0;
        public const int FloatingPoint = 1;
        public const int Flag = 2;
        public const int String = 3;
        public const int Option = 4;
        public const int Alarm = 5;
        public const int Target = 6;
        public const int FlowDeviceType = 7;
        public const int Question = 8;
    }
}
