/*
 * Derives a residual N2 percentage for one reading from CH4, CO2 and O2 percentages fixed by the
 * constructor. Calculate first takes the balance left of 100, rounded to two places and floored at
 * 0, then subtracts 3.78 times O2. When no property is passed, a property named "ResN2" is used.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Model
{
    public class ResidualN2_CRV:CalculatedReadingValue
    {
        public ResidualN2_CRV(long id, double ch4, double co2, double o2, ReadingProperty property = null) : base()
        {
            CH4 = ch4;
            CO2 = co2;
            O2 = o2;

            ReadingId = id;

            Property = property ?? new ReadingProperty() { PropertyType = ReadingPropertyTypes.AggregatePercentage, Name = "ResN2" };
        }

        private double CH4;
        private double CO2;
        private double O2;

        public void Reset()
        {
            CH4 = -1.0;
            CO2 = -1.0;
            O2 = -1.0;
        }


        public override ReadingValue Calculate()
        {
            var val1 = Math.Round(100.0 - CH4 - CO2 - O2, 2);

            if (val1 < 0)
            {
                val1 = 0;
            }

            // For example, 50, 40 and 2 give a balance of 8, then 8 - 7.56 = 0.44. A result below
            // 0 or above 100 is reported as 0 with Good status, and this step is not rounded
            // again.
            var val2 = val1 - (O2 * 3.78);

            if (val2 < 0 || val2 > 100)
            {
                val2 = 0;
            }

            return new ReadingValue()
            {
                ReadingId = ReadingId,
                Property = Property,
                Value = new ChannelValue()
                {
                    Number = val2,
                    Status = ReadingStatus.Good
                }
            };
        }
    }
}
