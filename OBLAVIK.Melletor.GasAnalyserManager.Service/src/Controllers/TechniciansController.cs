/*
 * Serves technician records over HTTP with two reads, a create, an update and a soft delete, all
 * against the Technicians table of the injected EF Core context. Each action maps between the
 * DataAccess.Technicians row and the Data.Technician transfer type, turning the row's bool edit
 * flags into 1 or 0 and back. Deleting only stamps TimeDeletedUtc, and both reads and the create
 * duplicate check skip rows stamped that way. PINs are stored encoded by a UserManager. They are
 * decoded or replaced only when the caller's role holds ACCESS_TECH_PIN; that role is found
 * through the user repository from the user_id claim. Writes that save at least one row are
 * recorded with the activity logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using Technician = OBLAVIK.Melletor.GasAnalyserManager.Data.Technician;
using System.Security.Claims;
using Data = OBLAVIK.Melletor.GasAnalyserManager.Data;
using DataAccess = OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using Microsoft.AspNetCore.Authorization;
using System.Security.Principal;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    /// <summary>
    ///     ASP.NET Controller for the Technician related operations
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class TechniciansController : ControllerBase
    {
        /// <summary>
        /// Shared EF Core context: every action queries db.Technicians and saves through it.
        /// </summary>
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private IActivityLogger activityLogger;
        /// <summary>
        /// Built in the constructor rather than injected; EncodePW turns a PIN into its stored form
        /// on create and update, and DecodePW reverses it for the admin read.
        /// </summary>
        private IUserManager PinManager;

        /// <summary>
        /// Looks up the caller's account, whose role permissions decide PIN access in the admin
        /// read and in updates.
        /// </summary>
        private IUserRepository rep;

        public TechniciansController(OBLAVIKGasAnalyserManagerContext db, IUserRepository userRepository,IActivityLogger auditLog)
        {
            this.db = db;
            activityLogger = auditLog;
            PinManager = new UserManager();
            rep = userRepository;
        }

        // GET: api/Technicians/5
        /// <summary>
        ///     Get Asynchronous
        /// </summary>
        /// <param name="id" example="19">The Id of the Technician to fetch (Optional - if not specified will return all
        ///     Technicians)
        /// </param>
        /// <returns>The list of Technicians  (without technician Pins)</returns>
        [HttpGet("{id?}")]
        public async Task<ActionResult<List<Technician>>> GetTechniciansAsync(int? id)
        {
            // A null id returns every technician that is not soft-deleted; a given id returns only
            // rows with that Id, and an empty list if it was deleted or never existed.
            List<DataAccess.Technicians> records = await db.Technicians.Where(technician => (id == null || technician.Id == id) && technician.TimeDeletedUtc.HasValue == false)
                                                           .ToListAsync();
            var techInfo = new List<Technician>();
            foreach (DataAccess.Technicians record in records)
            {
                // TechPin is left unset here, so this read carries no PIN; each edit flag becomes
                // 1 for true and 0 for false.
                Technician tech = new Technician
                {
                    Id = record.Id,
                    Name = record.Name,
                    TechID = record.TechId,
                    Language = record.Language,
                    MappedUserId = record.MappedUserId,
                    TimeCreatedUTC = record.TimeCreatedUtc,
                    TimeModifiedUTC = record.TimeModifiedUtc,
                    CanEditId = (record.CanEditId) == true ? 1 : 0,
                    CanEditSettings = (record.CanEditSettings) == true ? 1 : 0
                };
                techInfo.Add(tech);
            }

            return techInfo;
        }

        /// <summary>
        ///     Get Asynchronous
        /// </summary>
        /// <param name="id" example="19">The Id of the Technician to fetch (Optional - if not specified will return all
        ///     Technicians)
        /// </param>
        /// <returns>The list of Technicians (only Admins)</returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpGet("Admin/{id?}")]
        public async Task<ActionResult<List<Technician>>> GetTechniciansAsAdminAsync(int? id)
        {

            var claims = ControllerContext.HttpContext.User.Claims ;
            // The caller's account Guid comes from the user_id claim of the validated token; the
            // claim value has to be a Guid string for the constructor to accept it.
            Guid user = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            Data.UserAccountData User = rep.GetUserAccount(user);

            // Worked out once per request and applied to every row below.
            var canAccessPins = User.Role.UserPermissions.Contains(Data.UserPermission.ACCESS_TECH_PIN);
            
            List<DataAccess.Technicians> records = await db.Technicians.Where(technician => (id == null || technician.Id == id) && technician.TimeDeletedUtc.HasValue == false)
                .ToListAsync();
            var techInfo = new List<Technician>();
            foreach (DataAccess.Technicians record in records)
            {
                // A PIN is decoded only when the stored PIN is not blank and the caller may access
                // PINs; otherwise the empty string is sent, so a caller without ACCESS_TECH_PIN
                // gets "" for every technician.
                Technician tech = new Technician
                {
                    Id = record.Id,
                    Name = record.Name,
                    TechID = record.TechId,
                    Language = record.Language,
                    MappedUserId = record.MappedUserId,
                    TimeCreatedUTC = record.TimeCreatedUtc,
                    TimeModifiedUTC = record.TimeModifiedUtc,
                    CanEditId = record.CanEditId ? 1 : 0,
                    CanEditSettings = record.CanEditSettings ? 1 : 0,
                    TechPin = !string.IsNullOrWhiteSpace(record.TechPin) && canAccessPins ? PinManager.DecodePW(record.TechPin) : ""
                };
                techInfo.Add(tech);
            }

            return techInfo;
        }


        // POST: api/Technicians
        /// <summary>
        ///     Create Asynchronous
        /// </summary>
        /// <param name="newTechnician">The Technician to create</param>
        /// <returns>The Id of the created Technician</returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPost]
        public async Task<ActionResult<int>> CreateAsync([FromBody] Technician newTechnician)
        {        
            var claims = ControllerContext.HttpContext.User.Claims;        
            // The actor Guid for the activity log entry, read from the user_id claim.
            Guid id = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            try
            {
                if (newTechnician is null)
                {
                    return BadRequest("New technician data not specified");
                }

                // The row built below never copies Id, so the key always comes from the database
                // on save; a non-zero Id in the body is refused rather than ignored.
                if (newTechnician.Id != 0)
                {
                    return BadRequest("New technician must have an Id of 0");
                }

                if (string.IsNullOrEmpty(newTechnician.Name))
                {
                    return BadRequest("New technician must specify a Name");
                }

                if (string.IsNullOrEmpty(newTechnician.TechID))
                {
                    return BadRequest("New technician must specify an Id");
                }

                // A clash on either field with a live row blocks creation. For example, a new
                // technician with Name "North" and TechID "N1" fails if any row without
                // TimeDeletedUtc has Name "North" or TechId "N1". Deleted rows don't count, so a
                // deleted technician's name and TechID can be used again.
                List<int> existingRecords = await db.Technicians
                    .Where(technician => (technician.Name == newTechnician.Name ||
                                          technician.TechId == newTechnician.TechID) && technician.TimeDeletedUtc == null).Select(technician => technician.Id)
                    .ToListAsync();
                if (existingRecords.Count > 0)
                {
                    return BadRequest("Cannot create a Technician with the same Initials or Name as an existing Technician");
                }

                // Each edit flag maps 1 to true and any other number to false, so CanEditId 2 is
                // stored as false; a blank or whitespace PIN is stored as the empty string instead
                // of being encoded.
                var dbRec = new DataAccess.Technicians
                {
                    Name = newTechnician.Name,
                    TechId = newTechnician.TechID,
                    Language = newTechnician.Language,
                    MappedUserId = newTechnician.MappedUserId,
                    TimeCreatedUtc = DateTime.UtcNow,
                    CanEditId = newTechnician.CanEditId == 1,
                    CanEditSettings = newTechnician.CanEditSettings == 1,
                    TechPin = !string.IsNullOrWhiteSpace(newTechnician.TechPin)? PinManager.EncodePW(newTechnician.TechPin) : ""
                };

                db.Technicians.Add(dbRec);
              
                // SaveChangesAsync returns the number of rows written, and EF Core fills dbRec.Id
                // with the generated key, which both the log entry and the response use.
                int changes = await db.SaveChangesAsync();
                if (changes > 0)
                {
                    activityLogger.Log(id, ActivityCodes.Create, null, ObjectTypes.Technician, Guid.Empty, dbRec, dbRec.Id);
                }
                return dbRec.Id;
            }
            catch (Exception ex)
            {
                // Failures in validation, the duplicate query or the save come back as 400 with
                // the exception message.
                return BadRequest(ex.Message);
            }
        }
        /// <summary>
        ///     Update Asynchronous
        /// </summary>
        /// <param name="editedTechnician">The Technician to update</param>
        /// <returns>Whether the update happened</returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPut]
        public async Task<ActionResult<int>> UpdateAsync([FromBody] Technician editedTechnician)
        {
            
            var claims = ControllerContext.HttpContext.User.Claims;            
            Guid id = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            // Id 0 is the marker for a new technician, so it is refused here.
            if (editedTechnician.Id == 0)
            {
                return BadRequest("Update Technician must have an Id that isn't 0");
            }

            List<DataAccess.Technicians> existingRecords = await db.Technicians
                .Where(record => record.Id == editedTechnician.Id).ToListAsync();
            // The row is matched by Id alone, and First expects a row with that Id to exist.
            DataAccess.Technicians dbRec = existingRecords.First();
            // Each editable field is overwritten from the body, so a field sent as null becomes
            // null on the row.
            dbRec.Name = editedTechnician.Name;
            dbRec.TechId = editedTechnician.TechID;
            dbRec.Language = editedTechnician.Language;
            dbRec.MappedUserId = editedTechnician.MappedUserId;
            // TimeModifiedUtc is set on every update even when nothing else differs, so the save
            // normally reports at least one change.
            dbRec.TimeModifiedUtc = DateTime.UtcNow;

            dbRec.CanEditId = editedTechnician.CanEditId == 1;
            dbRec.CanEditSettings = editedTechnician.CanEditSettings == 1;
            
            // A caller who may not see PINs was sent none (Admin), and a technician read without
            // its PIN carries none, so in both cases the stored PIN stays.
            if (rep.GetUserAccount(id).Role.UserPermissions.Contains(Data.UserPermission.ACCESS_TECH_PIN) && editedTechnician.TechPin != null)
                dbRec.TechPin = !string.IsNullOrWhiteSpace(editedTechnician.TechPin) ? PinManager.EncodePW(editedTechnician.TechPin) : "";
            // The client receives the count of rows written; 0 means nothing was saved and nothing
            // is logged.
            int changes = await db.SaveChangesAsync();
            if (changes > 0)
            {             
                // The request body is logged as the change data, with its Id as the object Id.
                activityLogger.Log(id, ActivityCodes.Update, null, ObjectTypes.Technician, Guid.Empty, editedTechnician,editedTechnician.Id);
            }
            return changes;
        }

        /// <summary>
        ///     Delete Asynchronous
        /// </summary>
        /// <param name="id" example="19">The Id of the Technician to delete</param>
        /// <returns>Whether the deletion happened</returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpDelete("{id}")]
        public async Task<ActionResult<int>> DeleteAsync(int id)
        {
            
            var claims = ControllerContext.HttpContext.User.Claims;    
            Guid user = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);
            List<DataAccess.Technicians> existingRecords = await db.Technicians.Where(record => record.Id == id).ToListAsync();
            DataAccess.Technicians dbRec = existingRecords.First();
            // Soft delete: the row stays and only TimeDeletedUtc is stamped, which is what the
            // read filters and the create duplicate check test.
            dbRec.TimeDeletedUtc = DateTime.UtcNow;
            int changes = await db.SaveChangesAsync();
            if (changes > 0)
            {
                // The technician Id is passed both as the change data and as the object Id.
                activityLogger.Log(user, ActivityCodes.Delete, null, ObjectTypes.Technician, Guid.Empty,id ,id);
            }

            return changes;
        }
    }
}
