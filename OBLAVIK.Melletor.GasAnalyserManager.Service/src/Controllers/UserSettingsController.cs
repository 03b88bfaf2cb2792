/*
 * Serves the signed-in user's display settings and email credentials, both kept as strings on that
 * user's Users row, and also looks up a default user Id. Each authorized action finds the user by
 * the Guid in the user_id claim, never by an Id in the body. Settings are stored as JSON: the read
 * deserializes them, or returns fixed default units when they are blank, and the update serializes
 * the whole posted object. Email credentials go through an EmailManager built on an ASP.NET Core
 * data protection provider, which turns them into one stored string and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using DataExport = OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using UserSettings = OBLAVIK.Melletor.GasAnalyserManager.Data.UserSettings;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    /// <summary>
    ///     ASP.NET Controller for the UserSettings related operations
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class UserSettingsController : Controller
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private readonly ILogger logger;
        private IEmailManager EManager;

        public UserSettingsController(OBLAVIKGasAnalyserManagerContext context, ILogger<UserSettingsController> logging)
        {
            // The provider keeps its keys in a myapp-keys folder under LOCALAPPDATA and is created
            // for each controller instance; LOCALAPPDATA has to be set, because Path.Combine
            // rejects null.
            var _keysFolder = System.IO.Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "myapp-keys");
            IDataProtectionProvider provider = DataProtectionProvider.Create(new System.IO.DirectoryInfo(_keysFolder));

            db = context;
            logger = logging;
            EManager = new EmailManager(provider);
        }


        /// <summary>
        ///     Get Default User Settings Asynchronous
        /// </summary>
        /// <returns>The service specific Id of the default User</returns>
        [HttpGet("Default/Id")]
        public async Task<ActionResult<Guid>> GetDefaultUserIdAsync()
        {

            // Takes the first row the query yields, with no filter or ordering, so the default is
            // whichever user the database returns first; First needs at least one user to exist.
            List<DataAccess.Users> existingRecords = await db.Users.Select(user => user)
                .Take(1).ToListAsync();
       
            return existingRecords.First().Id;
        }

        // GET: api/UserSettings
        /// <summary>
        ///     Get User Settings Asynchronous
        /// </summary>
        /// <returns>The list of all recognized User Settings</returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpGet]
        public async Task<ActionResult<List<UserSettings>>> GetUserSettingsAsync()
        {
            var claims = this.ControllerContext.HttpContext.User.Claims;
            
            // The user comes from the user_id claim, and the list gets one entry for each Users
            // row with that Id.
            Guid id = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);
            List<UserSettings> dbRecords = new List<UserSettings>();
            List<Users> existingRecords = await db.Users.Where(i => i.Id == id).ToListAsync();
            foreach (Users record in existingRecords)
            {
                // A user who never saved settings gets fixed defaults, such as mbar for pressure
                // and barometric units, celcius for temperature and millimeter for length; these
                // defaults are not written back.
                if (string.IsNullOrWhiteSpace(record.UserSettings))
                {
                    dbRecords.Add(new UserSettings
                    {
                        UserId = record.Id,
                        BarometricDisplayUnits = "mbar",
                        FlowVelocityDisplayUnits = "metrespersecond",
                        FlowVolumeDisplayUnits = "m3/h",
                        LengthDisplayUnits = "millimeter",
                        PowerDisplayUnits = "kilowatt",
                        PressureDisplayUnits = "mbar",
                        TemperatureDisplayUnits = "celcius",
                        WeightDisplayUnits = "g",
                        GPSLocation = "Manual",
                        GPSPosition = "5"
                    });
                }
                else
                {
                    // NullValueHandling.Ignore skips JSON nulls, so a property saved as null keeps
                    // the value UserSettings starts with instead of being set to null.
                    dbRecords.Add(JsonConvert.DeserializeObject<UserSettings>(
                        record.UserSettings,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        }));
                }
            }

            return dbRecords;
        }

        /// <summary>
        ///     Update User Settings Asynchronous
        /// </summary>
        /// <param name="settings">The updated settings to apply</param>
        /// <returns>Whether the update happened or not</returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPut("Update")]
        public async Task<ActionResult<int>> UpdateUserSettingsAsync([FromBody] UserSettings settings)
        {
            try
            {
                var claims = this.ControllerContext.HttpContext.User.Claims;

                Guid id = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);
                if (settings is null)
                {
                    return BadRequest("No user settings specified for update.");
                }

                // The row is chosen by the claim Guid; settings.UserId from the body is not used
                // to pick it.
                Users user = db.Users.Where(i => i.Id == id).First();
                if (user is null)
                {
                    return BadRequest($"A user with Id {settings.UserId} does not exist.");
                }

                // The whole posted object replaces the stored JSON. Fields the client leaves out
                // are saved as null, then ignored on the next read, so they fall back to the
                // type's initial values.
                user.UserSettings = JsonConvert.SerializeObject(settings);
                db.Users.Update(user);
                // Returns the number of rows written; any exception, including First finding no
                // user, comes back as 400 with its message.
                int  nChanges = await db.SaveChangesAsync();

                return nChanges;
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
        
        /// <summary>
        ///     Get User Email Credentials
        /// </summary>
        /// <returns>The email credentials of the user</returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpGet("Email")]
        public ActionResult<DataExport.EmailCredentials> GetUserEmailAsync()
        {

            var claims = this.ControllerContext.HttpContext.User.Claims;
            Guid id = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);
            // FirstOrDefault is used here, so a missing user reaches the 400 below without an
            // exception.
            Users user = db.Users.Where(i => i.Id == id).FirstOrDefault();
            if (user is null)
            {
                return BadRequest($"No userfound with this id.");
            }
            else if (string.IsNullOrWhiteSpace(user.EmailCredentials))
            {
                // Blank stored credentials produce an object of empty strings and port 0 rather
                // than an error.
                return new DataExport.EmailCredentials
                {
                    EmailAddress = "",
                    SMTPServer = "",
                    UserId = "",
                    Password = "",
                    Port = 0
                };
            }
            else
            {
                // Reverses the string that SaveCredentials wrote in the update action below.
                return EManager.DecodeCredentials(user.EmailCredentials);
            }

            
        }

        /// <summary>
        ///     Update User Email Credentials Asynchronous
        /// </summary>
        /// <param name="settings">The updated email credentials to apply</param>
        /// <returns>Whether the update happened or not</returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPut("Update/Email")]
        public async Task<ActionResult<int>> UpdateUserEmailAsync([FromBody] DataExport.EmailCredentials settings)
        {
            try
            {
                var claims = this.ControllerContext.HttpContext.User.Claims;

                Guid id = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);
                if (settings is null)
                {
                    return BadRequest("No user settings specified for update.");
                }

                Users user = db.Users.Where(i => i.Id == id).First();
                if (user is null)
                {
                    return BadRequest($"A user with Id {id} does not exist.");
                }

                // SaveCredentials turns the posted credentials into the single string stored on
                // the row; the read above passes that string to DecodeCredentials.
                user.EmailCredentials =EManager.SaveCredentials(settings);
                db.Users.Update(user);
                int nChanges = await db.SaveChangesAsync();

                return nChanges;
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
