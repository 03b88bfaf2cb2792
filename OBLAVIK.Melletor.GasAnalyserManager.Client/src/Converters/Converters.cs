using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Converters
{
    // The value converters the main window declares.

    /// <summary>A bool, or any other value (present when not null), to Visible; else Collapsed, or Hidden with the parameter "hide".</summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool show = value is bool b ? b : value != null;
            return show ? Visibility.Visible : "hide".Equals(parameter) ? Visibility.Hidden : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Visibility.Visible.Equals(value);
    }

    public class InvertBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }

    /// <summary>True when the value is empty (null or blank text).</summary>
    public class BlankBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => string.IsNullOrWhiteSpace(value?.ToString());

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>True when every value is true.</summary>
    public class MultipleBoolConverter : IMultiValueConverter
    {
        public virtual object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values.All(v => v is bool b && b);

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>False when every value is true.</summary>
    public class MultipleBoolInverterConverter : MultipleBoolConverter
    {
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => !(bool)base.Convert(values, targetType, parameter, culture);
    }

    /// <summary>As MultipleBoolInverterConverter; a text target gets the parameter (its label) when true.</summary>
    public class MultipleBoolInverterConverterWithLabel : MultipleBoolInverterConverter
    {
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var result = (bool)base.Convert(values, targetType, parameter, culture);
            return targetType == typeof(string) ? (result ? parameter : "") : result;
        }
    }

    /// <summary>A gas's enabled flag as text.</summary>
    public class GasEnableStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b && b ? "Enabled" : "Disabled";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => "Enabled".Equals(value);
    }

    /// <summary>A gas mix editor mode (new or edit) as a title.</summary>
    public class GasModeToTitleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool isNew && isNew ? "New gas mix" : "Edit gas mix";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>A blocking error: the user can only close; otherwise retry.</summary>
    public class BlockingErrorToActionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b && b ? "Close" : "Retry";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>The value less the parameter.</summary>
    public class SubtractConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => System.Convert.ToDouble(value, culture) - System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

namespace OBLAVIK.Melletor.GasAnalyserManager.Client
{
    /// <summary>A log as the name shown under the tabs.</summary>
    public class LogNameFormatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value?.ToString();

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
