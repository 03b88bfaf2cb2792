/*
 * Computes the balance gas percentage for one reading as what is left of 100 after the CH4, CO2
 * and O2 percentages, and returns it as a ReadingValue. The three inputs are fixed by the
 * constructor. When no property is passed, an aggregate-percentage property named "Bal" is used.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Model
{
    public class Balance_CRV:CalculatedReadingValue
    {
        public Balance_CRV(long id, double ch4, double co2, double o2, ReadingProperty property = null) : base()
        {
            CH4 = ch4;
            CO2 = co2;
            O2 = o2;

            ReadingId = id;

            Property = property ?? new ReadingProperty() { PropertyType = ReadingPropertyTypes.AggregatePercentage, Name = "Bal" };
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
            // For example, 55 + 40 + 1 gives 4; 60 + 45 + 2 gives -7, which is clamped to 0; a
            // total of 112 gives -12, which becomes the -1 marker.
            var val = Math.Round(100.0 - CH4 - CO2 - O2,2);

            // A shortfall down to -10 is clamped to 0 and anything lower becomes -1, yet the
            // status stays Good in every case.
            if (val < -10.0)
            {
                val = -1.0;//Invalid - say something is wrong
            }
            else if (val < 0)
            {
                val = 0;
            }
            else if (val > 100)
            {
                val = 100;
            }

            return new ReadingValue()
            {
                ReadingId = ReadingId,
                Property = Property,
                Value = new ChannelValue()
                {
                    Number = val,
                    Status = ReadingStatus.Good
                }
            };
        }
    }
}
