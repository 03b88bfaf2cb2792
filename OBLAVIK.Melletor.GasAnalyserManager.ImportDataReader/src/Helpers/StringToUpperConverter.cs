/*
 * Upper-cases a bound string for one-way bindings.
 */
using System;
using System.Windows.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers
{
    public class StringToUpperConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a value whose runtime type is exactly string is converted, using the current
            // culture rather than the culture argument; anything else, including null, becomes
            // null.
            if (value != null && value.GetType() == typeof(String))
                return ((String)value).ToUpper();
            else
                return null;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
