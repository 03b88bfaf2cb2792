/*
 * States of a local storage check, from searching to found valid, found invalid, not found or
 * failed to load. Description attributes hold the display text, for example Not found for
 * NoLocalStorage.
 */
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using System.ComponentModel;


namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum StoreStatus
    {
        [Description("Searching")]
        Searching,
        [Description("Not found")]
        NoLocalStorage,
        [Description("Valid local storage")]
        ValidLocalStorage,
        [Description("Invalid")]
        InvalidLocalStorage,
        [Description("Failed to load")]
        LoadError
    }
}
