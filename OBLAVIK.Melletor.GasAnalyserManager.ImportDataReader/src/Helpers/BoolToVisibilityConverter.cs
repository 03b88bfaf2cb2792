/*
 * Maps a bound boolean to Visible when true and Collapsed otherwise; only one-way binding is
 * supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Any target type other than Visibility throws at once.
            if (targetType != typeof(System.Windows.Visibility))
                throw new InvalidOperationException("The target must be a visibility");

            // A null value counts as false, and a non-null value that is not a boolean throws on
            // the cast.
            return value != null && (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
