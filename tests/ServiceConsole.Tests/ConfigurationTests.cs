/*
 * Writes a partial JSON configuration to a temporary file and loads it, checking that the values
 * in the file are read and those it leaves out keep ServiceConfiguration.Default's.
 */
using System;
using System.IO;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Models;
using Xunit;

namespace ServiceConsole.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ConfigFileGivesThePagesTheirStartingValues()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "{ \"OrganisationName\": \"Acme\", \"CountryCode\": 826, \"ServicePort\": 8443, \"SQLRunTimeAuthentication\": { \"Name\": \"SQL\", \"IsPasswordRequired\": true } }");
                ServiceConfiguration loaded = ServiceConfiguration.Load(path);
                Assert.Equal("Acme", loaded.OrganisationName);
                Assert.Equal(8443, loaded.ServicePort);
                // The run-time authentication read from the file resolves, by its name, to the
                // "SQL" entry of SQLAuthenticationTypes.
                Assert.Equal("SQL", new SQLAuthenticationTypes().Find(loaded.SQLRunTimeAuthentication.Name).Name);
                // What the file leaves out keeps the defaults the pages dereference.
                Assert.Equal("Integrated", loaded.SQLInstallationAuthentication.Name);
                Assert.Equal(ServiceConfiguration.Default.ServiceAccount, loaded.ServiceAccount);
            }
            finally
            {
                // Runs even when an assertion fails, so the temporary file is removed whether or
                // not the checks pass.
                File.Delete(path);
            }
        }
    }
}
