/*
 * Wraps a ReadingValue and renders it once, when the model is built, in local units with no export
 * options.
 */
using ExportOptions = OBLAVIK.Melletor.GasAnalyserManager.DataExport.ExportOptions;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using System;
using System.Runtime.Serialization;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class ReadingValueModel : ModelBase
    {
        private UnitsOfMeasurement CurrentUoMFormat;
        private ReadingValue dataValue;
        private UoM ChannelUoM;
        private string display;

        public ReadingValue DataValue
        {
            get
            {
                return dataValue;
            }
            set
            {
                Set(ref dataValue, value);
            }
        }

        public ReadingValueModel(ReadingValue rv)
        {
            DataValue = rv;
            // The text is cached here, so ToString keeps returning it even if DataValue is later
            // replaced.
            display = DataValue.ToLocalUnitsString(ExportOptions.None);
        }

        /// <summary>
        /// Only records the new format; the cached display text is not rebuilt.
        /// </summary>
        private void OnUoMFormatChanged(UnitsOfMeasurement i)
        {
            if (CurrentUoMFormat != i)
            {
                CurrentUoMFormat = i;
            }
        }

        public override String ToString()
        {
            return display;
        }
    }
}
