using System;
using System.Globalization;
using System.Windows.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole
{
    /// <summary>
    /// The text of the first user's password check (MainWindow's _PassCheckError): empty when the
    /// password and its confirmation match, else the mismatch.
    /// </summary>
    public class PasswordCheckConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(values[0] as string ?? string.Empty, values[1] as string ?? string.Empty) ? string.Empty : "Passwords do not match";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
