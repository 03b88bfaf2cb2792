/*
 * Turns one reading value into export text, applying the status markers that the ExportOptions
 * flags select for channel values.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    using OBLAVIK.Melletor.GasAnalyserManager.Data;
    using OBLAVIK.Melletor.MeasurementConversion;

    /// <summary>
    /// Extension methods for the GAMSoft internal Data/Domain objects
    /// </summary>
    public static class OBLAVIKDataExtensions
    {
        public static string ToLocalUnitsString(this ReadingValue value, ExportOptions options)
        {
            if (value.Property.PropertyType == ReadingPropertyTypes.Channel)
            {
                var result = (ChannelValue)value.Value;

                // Checked first, so when both low bits are set, any status other than Good becomes
                // a hyphen, not ERROR.
                if (options.HasFlag(ExportOptions.AllSpecialValuesAsHyphens) && result.Status != ReadingStatus.Good)
                {
                    return "-";
                }

                // MonitorPro has its own style of putting in custom errors
                if (options.HasFlag(ExportOptions.MonitorProError) && result.Status != ReadingStatus.Good)
                {
                    return "ERROR";
                }

                // Without those flags, the status picks the text: Error gives "(Error)", or "<<>>"
                // under LSGAMStyleError, and only Good converts the number into display units
                // through UoMConverter.
                switch (result.Status)
                {
                    case ReadingStatus.Error:
                        return options.HasFlag(ExportOptions.LSGAMStyleError) ? "<<>>" : "(Error)";
                    case ReadingStatus.Good:
                        return UoMConverter.ConvertToDisplayUnitsFormat(value.Property.UoMId, result.Number);
                    case ReadingStatus.NoData:
                        return "----";
                    case ReadingStatus.OverRange:
                        return ">>>>";
                    case ReadingStatus.UnderRange:
                        return "<<<<";
                    // Any status not listed above comes out as a single dot.
                    default:
                        return ".";
                }
            }
            else
            {
                // Values that are not channels ignore the options entirely.
                return value.Value.ToString();
            }
        }
    }
}
