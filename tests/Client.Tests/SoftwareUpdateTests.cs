/*
 * Checks that when the configured download server cannot be reached, CheckForUpdates throws a
 * WebException instead of reporting the software as up to date.
 */
using Microsoft.Extensions.Configuration;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using System.Collections.Generic;
using Xunit;

namespace Client.Tests
{
    public class SoftwareUpdateTests
    {
        [Fact]
        public void AFailedCheckIsNotTakenForUpToDate()
        {
            // A loopback port where nothing listens stands for an unreachable download host.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["OBLAVIKSoftwareDownloadServer"] = "http://127.0.0.1:9/" }).Build();
            var updater = new SoftwareUpdater(configuration);
            // ThrowsAny also accepts any exception type derived from WebException.
            Assert.ThrowsAny<System.Net.WebException>(() => updater.CheckForUpdates());
        }
    }
}
