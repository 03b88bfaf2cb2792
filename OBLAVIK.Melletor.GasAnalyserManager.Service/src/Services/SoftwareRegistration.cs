/*
 * Reports client installations whose Status is 0 to a software management server and records each
 * outcome in the database. Update starts this work on a thread-pool task and returns at once, so
 * callers neither wait for it nor see its result. The server address and key come from
 * IConfiguration, while the connection string comes from the saved settings. Pending clients are
 * sent one request at a time. All status changes are written by a single SaveChanges after the
 * loop.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using OBLAVIK.Software.Management.Client;
using OBLAVIK.Software.Management.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class SoftwareRegistration : ISoftwareRegistration
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private string smsUrl;
        private string smsKey;
        public SoftwareRegistration(ISaveableConfiguration configuration, IConfiguration cfg)
        {
            this.smsUrl = cfg.GetValue<string>("OBLAVIKSoftwareManagementServer");
            this.smsKey = cfg.GetValue<string>("OBLAVIKSoftwareManagementServerKey");
            string connectionString = (string)configuration.Settings["GAMDBContext"];
            var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();
            options.UseSqlServer(connectionString);
            db = new OBLAVIKGasAnalyserManagerContext(options.Options);
        }
        public void Update()
        {
            Task.Run(() => this.NotifyOBLAVIK());
        }

        private async Task NotifyOBLAVIK()
        {
            // The query does not run until the foreach enumerates it, so it picks up whichever
            // clients have Status 0 at that moment.
            var newclients = db.Clients.Where(c => (c.Status == 0));
            var sms = new OBLAVIKSoftwareManagementClient(this.smsUrl, this.smsKey);
            sms.InitialiseHttp();
            foreach (var client in newclients)
            {
                var registration = new RegistrationInformation()
                {
                    ApplicationId = client.ApplicationId,

                    ComputerInfo = new ComputerInfo()
                    {
                        ComputerName = client.DeviceName,
                        OS = client.Os,
                        Version = client.ClientVersion,
                    },
                    InstallationId = client.InstallationId,
                    InstallTimeUTC = client.InstallTimeUtc,
                    Version = client.ClientVersion,
                    ServiceInstallationId = client.ServiceId.GetValueOrDefault()
                };

                var result = await sms.RegisterInstallationAsync(registration);
                // A result of SUCCEEDED counts as success and marks the client as registered (1);
                // anything else keeps it at 0 so it is tried again next time.
                client.Status = result.Value == SMRequestResult.SUCCEEDED ? 1 : 0;
            }

            // The context tracks the status changes and saves them together here. If a request
            // throws first, this line is not reached and none of the changes are saved.
            db.SaveChanges();
        }
    }
}
