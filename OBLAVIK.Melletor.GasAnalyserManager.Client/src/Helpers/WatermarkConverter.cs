/*
 * Multi-value converter that decides whether a watermark shows. values[0] is the text and
 * values[1] is a focus flag. The watermark is hidden while the box has focus or holds text, and is
 * visible otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{

    public class WatermarkConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws unless the binding target is of type Visibility.
            if (targetType != typeof(Visibility))
            {
                throw new InvalidOperationException("The target must be a visibility");
            }

            // If the values are not a string followed by a bool, the method skips to Visible.
            if (values != null && values[0] is string && values[1] is bool)
            {
                // Text that is only whitespace counts as no text, so the watermark stays visible.
                var hasText = !string.IsNullOrWhiteSpace(values[0] as string);
                var hasFocus = (bool)values[1];
                if (hasFocus || hasText)
                    return Visibility.Hidden;
            }
            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
