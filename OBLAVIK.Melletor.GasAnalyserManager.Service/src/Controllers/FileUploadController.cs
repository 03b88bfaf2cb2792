/*
 * Exposes an HTTP API for uploading files through an IFTPManager and for storing the upload
 * server's credentials. Each controller instance builds its own manager with a data protection
 * provider whose keys sit in a folder under LOCALAPPDATA. It then loads any encoded credentials
 * kept in the Configuration row named "UploadServerConfiguration". Uploads and the enabled check
 * pass work to the manager and turn its (result, message) pair into 1 or a 400 carrying the
 * message. The two authorized actions write credentials into that same row through the manager, or
 * read them back and decode them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    [Route("api/[controller]")]
    public class FileUploadController : Controller
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private IFTPManager manager;

        public FileUploadController(OBLAVIKGasAnalyserManagerContext context)
        {
            // If LOCALAPPDATA is unset this is null, Path.Combine throws, and the controller
            // cannot be created.
            var appPath = System.Environment.GetEnvironmentVariable("LOCALAPPDATA");
            var keyPath = Path.Combine(appPath, "myapp-keys");
            var dataProtectionProvider = DataProtectionProvider.Create(new DirectoryInfo(keyPath));

            db = context;
            manager = new FTPManager(dataProtectionProvider);

            var encodedCredentials = db.Configuration.FirstOrDefault(x => x.Name == "UploadServerConfiguration");

            // Without a stored row the manager holds no credentials, and CanUpload and UploadFile
            // report their own outcome.
            if (encodedCredentials != null)
            {
                manager.LoadCredentials(encodedCredentials.StringValue);
            }
        }

        [HttpGet]
        public ActionResult<int> CheckIsEnabled()
        {
            var (result, message) = manager.CanUpload();

            if (result)
            {
                // Success is signalled by the value 1; failure is a 400 with the manager's
                // message.
                return 1;
            }

            return BadRequest(message);
        }

        [HttpPost]
        public async Task<ActionResult<int>> UploadFileAsync([FromBody] UploadFileData data)
        {
            if (data == null)
            {
                return BadRequest("No content to upload");
            }

            var (result, message) = await manager.UploadFile(data);
            
            if (result)
            {
                return 1;
            }

            return BadRequest(message);
        }

        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPost("SetCredentials")]
        public ActionResult<int> SetCredentials([FromBody] UploadCredentials credentials)
        {
            if (credentials == null)
            {
                return BadRequest("No credentials to set");
            }

            var encodedCredentials = manager.SaveCredentials(credentials);
            var entity = db.Configuration.FirstOrDefault(x => x.Name == "UploadServerConfiguration");

            // Updating the existing row keeps a single "UploadServerConfiguration" entry; a new
            // one is added only when none exists.
            if (entity != null)
            {
                entity.StringValue = encodedCredentials;
            }
            else
            {
                db.Configuration.Add(new Configuration
                {
                    Name = "UploadServerConfiguration",
                    StringValue = encodedCredentials
                });
            }

            // Returns 1 when a row is added or its value changes, and 0 if the stored string was
            // already identical.
            var changes = db.SaveChanges();

            return changes;
        }
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpGet("Credentials")]
        public async Task<ActionResult<UploadCredentials>> GetCredentialsAsync()
        {
            var encodedCredentials = await db.Configuration.FirstOrDefaultAsync(x => x.Name == "UploadServerConfiguration");


            if (encodedCredentials == null)
            {
                // With no stored row the action returns null rather than an error.
                return null;
            }

            return manager.DecodeCredentials(encodedCredentials.StringValue);            
        }
    }
}
