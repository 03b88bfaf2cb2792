/*
 * Names the places an export can be sent to, with Description attributes giving each one display
 * text such as Local Disk for Disk.
 */
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using System.ComponentModel;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ExportLocation
    {
        [Description("Local Disk")] Disk,
        [Description("FTP Server")] FTP,
        [Description("Email")] Email
    }
}
