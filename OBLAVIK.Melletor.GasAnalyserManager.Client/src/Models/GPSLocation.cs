/*
 * Three-way GPS location setting with the values All, Manual and Off.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public enum GPSLocation
    {
        All,
        Manual,
        Off
    }
}
