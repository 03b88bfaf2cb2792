/*
 * Chooses whether filters are grouped by reading type or by channel.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public enum FilterGroupType
    {
        ReadingTypes,
        Channels,
    }
}
