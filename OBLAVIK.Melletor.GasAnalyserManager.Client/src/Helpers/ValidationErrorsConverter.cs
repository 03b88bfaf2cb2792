/*
 * Joins a binding's collection of validation errors into one string, with each error's content on
 * its own line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;

#pragma warning disable IDE1006 // Naming Styles

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public class ValidationErrorsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a ReadOnlyObservableCollection<ValidationError>, including null,
            // gives an empty string, as does an empty collection.
            var collection = value as ReadOnlyObservableCollection<ValidationError>;

            if (collection != null && collection.Count > 0)
            {
                var list = new List<ValidationError>();

                foreach (var item in collection)
                {
                    list.Add(item);
                }

                // Each error contributes its ErrorContent's ToString(); for example, errors
                // "Required" and "Too long" give "Required", a newline, then "Too long".
                var errors = list.Select(e => e.ErrorContent.ToString());

                return string.Join(Environment.NewLine, errors);
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
