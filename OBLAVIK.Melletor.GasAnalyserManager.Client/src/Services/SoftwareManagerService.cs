/*
 * Reads this installation's registration record for the client app id and, when none exists yet,
 * creates one and registers it with the software management server, whose address and key come
 * from configuration. CheckAndRegister first tries to read the local record. A missing file or
 * directory leads to a new record with a fresh installation id, the current UTC time, the
 * updater's current version and machine details. That record is written locally and then sent to
 * the server. Any other read failure leaves RegistrationInfo as it was and skips registration.
 */
using OBLAVIK.Software.Management.Client;
using OBLAVIK.Software.Management.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using System.IO;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Services
{
    public class SoftwareManagerService : OBLAVIKSoftwareManagementClient
    {
        public const string GAM2_ClientAppId = "GAM2_CLIENT";
        public RegistrationInformation RegistrationInfo { get; set; }

        private Settings settings;
        private SoftwareUpdater swUpdater;


        /// <summary>
        /// The server address and key are read from the configuration keys passed to the base
        /// constructor, and InitialiseHttp runs only after both fields are set.
        /// </summary>
        public SoftwareManagerService(Settings settings, SoftwareUpdater swUpdater, IConfiguration configuration)
             : base(configuration.GetValue<string>("OBLAVIKSoftwareManagementServer"), configuration.GetValue<string>("OBLAVIKSoftwareManagementServerKey"))
        {
            this.settings = settings;
            this.swUpdater = swUpdater;
            InitialiseHttp();
        }


        public async Task CheckAndRegister()
        {
            LocalRegistration lr = new LocalRegistration(GAM2_ClientAppId);
            // Only the missing-file and missing-directory cases set this flag, so a record that
            // exists but cannot be read never triggers a new registration.
            bool createRegistration = false;

            try
            {
                RegistrationInfo = await lr.ReadAsync();
            }
            catch (System.IO.FileNotFoundException)
            {
                createRegistration = true;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                createRegistration = true;
            }
            catch (Exception)
            {        
            }

            if(createRegistration)
            {
                var os = Environment.OSVersion;

                // OS and Version both hold the same OSVersion.VersionString.
                ComputerInfo ci = new ComputerInfo
                {
                    ComputerName = Environment.MachineName,
                    OS = os.VersionString,
                    Version = os.VersionString
                };


                RegistrationInfo = new RegistrationInformation
                {
                    ApplicationId = SoftwareManagerService.GAM2_ClientAppId,
                    InstallationId = Guid.NewGuid(),
                    InstallTimeUTC = DateTime.UtcNow,
                    Version = swUpdater.CurrentVersion,
                    ComputerInfo = ci,
                };

                try
                {
                    // A failed local write is ignored, so the server registration below still goes
                    // ahead with the in-memory record.
                    await lr.WriteAsync(RegistrationInfo);
                }
                catch(Exception)
                {
                }

                // The new installation is registered with the software management server.
                await RegisterInstallationAsync(RegistrationInfo);
            }
        }
    }
}
