using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    /// <summary>
    /// Converts an enum member to the text of its Description attribute, so bound lists show the
    /// description; a member without one shows its name.
    /// </summary>
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type) : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null)
            {
                FieldInfo field = value.GetType().GetField(value.ToString());
                if (field != null)
                {
                    var description = field.GetCustomAttribute<DescriptionAttribute>();
                    return description == null || string.IsNullOrEmpty(description.Description) ? value.ToString() : description.Description;
                }
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
