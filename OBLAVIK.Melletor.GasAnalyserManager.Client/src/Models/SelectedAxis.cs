/*
 * Chooses between two axes, with Description attributes giving Axis1 the display text Left and
 * Axis2 the text Right.
 */
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using System.ComponentModel;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum SelectedAxis 
    {
        [Description("Left")]
        Axis1,
        [Description("Right")]
        Axis2
    }
}
