/*
 * Computes the CH4 to CO2 ratio for one reading as a ReadingValue. The caller sets the public CH4
 * and CO2 properties before calling Calculate, since the constructor leaves them at 0. When no
 * property is passed, an aggregate-percentage property named "CH4-CO2" is used.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Model
{
    public class CH4_CO2_ratio_CRV:CalculatedReadingValue
    {
        public CH4_CO2_ratio_CRV(long id, ReadingProperty property = null):base()
        {
            ReadingId = id;

            Property = property ?? new ReadingProperty() { PropertyType=ReadingPropertyTypes.AggregatePercentage,Name= "CH4-CO2" };
        }

        public double CH4 { get; set; }
        public double CO2 { get; set; }

        public void Reset()
        {
            CH4 = -1.0;
            CO2 = -1.0;
        }


        public override ReadingValue Calculate()
        {
            // A CO2 of zero, including the default before CO2 is set, gives -1 with Error status
            // instead of dividing. Otherwise 60 and 40 give an unrounded 1.5 with Good status.
            if (CO2 != 0)
            {
                return new ReadingValue()
                {
                    ReadingId = ReadingId,
                    Property = Property,
                    Value = new ChannelValue()
                    {
                        Number = CH4 / CO2,
                        Status = ReadingStatus.Good
                }
                };
            }
            else
            {
                return new ReadingValue()
                {
                    ReadingId = ReadingId,
                    Property = Property,
                    Value = new ChannelValue()
                    {
                        Number = -1,
                        Status = ReadingStatus.Error
                    }
                };
            }
        }
    }
}
