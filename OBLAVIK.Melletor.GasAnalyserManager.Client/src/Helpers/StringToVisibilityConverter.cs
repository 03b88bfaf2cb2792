/*
 * A one-way converter that collapses an element when the bound string is null, empty or
 * whitespace, and shows it otherwise.
 */
using System;
using System.Windows;
using System.Windows.Data;

#pragma warning disable IDE1006 // Naming Styles

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(System.Windows.Visibility))
            {
                throw new InvalidOperationException("The target must be a visibility");
            }

            // Collapsed is used rather than Hidden, so the element takes up no layout space; a
            // value that is not a string makes the cast throw.
            return string.IsNullOrWhiteSpace((string)value) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
