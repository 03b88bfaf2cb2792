using System;
using System.Windows.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    /// <summary>
    /// Multi-binding OR: true if any bound value is true. Values that are not a bool count as
    /// false.
    /// </summary>
    public class BooleanOrConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            foreach (object value in values)
            {
                if (value is bool && (bool)value)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only meant for one-way bindings.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
