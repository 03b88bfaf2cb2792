/*
 * Pairs a current version string with a URL string.
 */
using System.Text.Json;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class OnlineFirmwareUpdate
    {
        public string CurrentVersion { get; set; }
        public string Url { get; set; }

    }
}
