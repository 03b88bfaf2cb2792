/*
 * Keeps one application's registration information in a JSON file named after the application ID
 * under the common application data folder. It reads and writes that file with System.Text.Json.
 */
using System.Threading.Tasks;
using System.IO;
using System.Text.Json;
using OBLAVIK.Software.Management.Data;

namespace OBLAVIK.Software.Management.Client
{
    public class LocalRegistration
    {
        private string appId;
        private string filePath;
        
        public LocalRegistration(string applicationId)
        {
            appId = applicationId;
            filePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) +
                "/OBLAVIK/SoftwareManagement/" + applicationId + ".json";
        }

        /// <summary>
        /// Opens with FileMode.Open, so a missing file throws; FileShare.ReadWrite lets other
        /// handles read or write the file meanwhile.
        /// </summary>
        public async Task<RegistrationInformation> ReadAsync()
        {
            RegistrationInformation regInfo = null;
            using (var sr = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                regInfo = await JsonSerializer.DeserializeAsync<RegistrationInformation>(sr);
                sr.Close();
                return regInfo;
            }
 
        }

        public async Task WriteAsync(RegistrationInformation regInfo)
        {
            // Rejecting a mismatched ID keeps each file's name in line with the ApplicationId
            // stored inside it.
            if (regInfo.ApplicationId != appId)
            {
                throw new System.ArgumentException("'" + appId + "' does not match " + regInfo.ApplicationId);
            }
            var fileDir = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(fileDir))
            {
                Directory.CreateDirectory(fileDir);
            }

            // FileMode.Create replaces any existing file, so each write leaves only the latest
            // registration.
            using (var sr = new FileStream(filePath, FileMode.Create))
            {
                await JsonSerializer.SerializeAsync(sr, regInfo);
                sr.Close();
            }
        }
    }
}
