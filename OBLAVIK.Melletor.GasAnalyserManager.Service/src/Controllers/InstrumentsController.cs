/*
 * Serves HTTP endpoints over the instrument table of an Entity Framework Core context, and over
 * the history of modules fitted to each instrument. Reads query the context, then copy each entity
 * field by field into the public Data types that the API returns. Writes follow one order:
 * validate the input, load or create the tracked entity, change it, call SaveChangesAsync, then
 * write an audit entry through IActivityLogger. Every authorized action first reads the caller's
 * id from the "user_id" claim. The context and the logger are injected per request and shared by
 * all actions.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using public_Instruments = OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using public_InstrumentList = OBLAVIK.Melletor.GasAnalyserManager.Data.InstrumentList;
using public_InstrumentModulesHistory = OBLAVIK.Melletor.GasAnalyserManager.Data.InstrumentModulesHistory;
using InstrumentModulesHistory = OBLAVIK.Melletor.GasAnalyserManager.DataAccess.InstrumentModulesHistory;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    /// <summary>
    /// The [controller] token makes the base route "api/Instruments". Attribute templates on each
    /// action are appended to it.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class InstrumentsController : Controller
    {
        /// <summary>
        /// All queries and changes go through this context. Nothing reaches the database until
        /// SaveChangesAsync runs.
        /// </summary>
        private readonly OBLAVIKGasAnalyserManagerContext db;
        /// <summary>
        /// Called only after a successful save, so audit entries describe committed changes.
        /// </summary>
        private IActivityLogger auditLogger;

        public InstrumentsController(OBLAVIKGasAnalyserManagerContext db, IActivityLogger auditLog)
        {
            this.db = db;
            this.auditLogger = auditLog;
        }

        /// <summary>
        /// Query for the Instruments
        /// </summary>
        /// <param name="id">unique Id of the instrument</param>
        /// <param name="serialNumber">serial number of the instrument</param>
        /// <returns>Instruments</returns>
        // GET: api/Instruments
        [HttpGet]
        public async Task<ActionResult<public_InstrumentList>> GetInstruments(int? id, string serialNumber)
        {
            // The result is built from scratch, so an empty match gives an empty list rather than
            // an error.
            var list = new public_InstrumentList();
            // With no id and no serial number, every instrument matches. Otherwise the two filters
            // are ORed: id=5 with serialNumber "X" returns the row with Id 5 plus any row whose
            // serial is "X".
            var instList = await db.Instruments.Where(i => ((id.HasValue == false && string.IsNullOrEmpty(serialNumber)) || (id.HasValue && i.Id == id || (serialNumber != null && serialNumber == i.SerialNumber)))).ToListAsync();
            foreach (var s in instList)
            {
                // Only these fields are copied. A new entity column does not appear in the
                // response until it is mapped here.
                list.Add(new public_Instruments()
                {
                    Id = s.Id,
                    FirmwareVersion = s.FirmwareVersion,
                    ModelCode = s.ModelCode,
                    ModelName = s.ModelName,
                    NextServiceDueDate = s.NextServiceDueDate,
                    SerialNumber = s.SerialNumber,
                    TimeFirstConnected = s.TimeFirstConnected,
                    TimeMostRecentConnection = s.TimeMostRecentConnection,
                    DefaultAlarms = s.DefaultAlarms
                });
            }

            return list;
        }

        /// <summary>
        /// Create a new Instrument Record. Also used by Instrument Update Service to create new instrument records.
        /// </summary>
        /// <param name="instrument">data needed to create a new Model.ID == 0</param>
        /// <returns></returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPost("Create")]
        public async Task<ActionResult<int>> CreateInstrumentAsync(public_Instruments instrument)
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            // Guid.Parse throws on a null or malformed value, and this line is outside the try. A
            // token without a usable user_id claim therefore ends in an unhandled exception, not a
            // BadRequest.
            Guid userId = Guid.Parse((from x in claims where x.Type == "user_id" select x)?.FirstOrDefault()?.Value);

            try
            {
                // check you've been given a instrument
                if (instrument == null)
                {
                    return BadRequest("No instrument specified for creation.");
                }
                // check the model id is new
                if (instrument.Id != 0)
                {
                    // Id 0 marks a new record. The key is left for the database to assign on save.
                    return BadRequest("The Id of the Instrument must be 0 when creating a new one.");
                }

                // check if the serial number is already used for an instrument
                int nameused = db.Instruments.Where(inst => String.Compare(inst.SerialNumber, instrument.SerialNumber) == 0).Select(inst => inst.Id).Count();
                // Any existing row with the same serial number rejects the request, so this
                // endpoint never creates a second instrument with a serial already in use.
                if (nameused > 0)
                {
                    return BadRequest("The SerialNumber of the specified new instrument already exists.");
                }

                // DefaultAlarms is not copied, so a new instrument starts without stored alarms
                // until UpdateAlarms sets them.
                var InstrumentRecord = new Instruments()
                {
                    SerialNumber = instrument.SerialNumber,
                    FirmwareVersion = instrument.FirmwareVersion,
                    ModelCode = instrument.ModelCode,
                    ModelName = instrument.ModelName,
                    NextServiceDueDate = instrument.NextServiceDueDate,
                    TimeFirstConnected = instrument.TimeFirstConnected,
                    TimeMostRecentConnection = instrument.TimeMostRecentConnection
                };
                db.Instruments.Add(InstrumentRecord);
                // SaveChangesAsync writes the store-generated key back into InstrumentRecord.Id,
                // which the audit entry and the return value both rely on.
                var result = await db.SaveChangesAsync();
                // Logged after the save, so the recorded id is the real key rather than 0.
                auditLogger.Log<int>(userId, DataAccess.ActivityCodes.Create, null, ObjectTypes.Instrument, Guid.Empty, InstrumentRecord.Id, InstrumentRecord.Id);

                // Returns the new instrument's id. The update and delete actions return the saved
                // row count instead.
                return InstrumentRecord.Id;

            }
            catch (System.Exception ex)
            {
                // Any failure, including database errors during save, becomes a 400 response
                // carrying the exception message.
                return BadRequest(ex.Message);
            }
        }

        // PUT
        /// <summary>
        /// Update a Instrument Record
        /// </summary>
        /// <param name="instrument">data needed to update an instrument</param>
        /// <returns></returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPut("Update")]
        public async Task<ActionResult<int>> UpdateInstrumentAsync(public_Instruments instrument)
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            Guid userId = Guid.Parse((from x in claims where x.Type == "user_id" select x)?.FirstOrDefault()?.Value);
            try
            {
                // check you've been given a model
                if (instrument == null)
                {
                    return BadRequest("No instrument specified for update.");
                }
                // check the intrusment id is not new
                if (instrument.Id == 0)
                {
                    // A request whose body lacks Id would bind it as 0 and be rejected here rather
                    // than updating an arbitrary row.
                    return BadRequest("The Id of the Instrument must not be 0 when updating");
                }

                // Looks the instrument up by primary key. FirstOrDefault gives null when no row
                // matches.
                var existingInstrument = db.Instruments.Where(inst => inst.Id == instrument.Id).FirstOrDefault();
                if (existingInstrument == null)
                {
                    return BadRequest(string.Format("A Instrument with Id {0} does not exist.", instrument.Id));
                }

                //Only allow a subset to be updated
                existingInstrument.ModelCode = instrument.ModelCode;
                existingInstrument.ModelName = instrument.ModelName;
                existingInstrument.FirmwareVersion = instrument.FirmwareVersion;
                existingInstrument.NextServiceDueDate = instrument.NextServiceDueDate;
                // SerialNumber, TimeFirstConnected and DefaultAlarms keep their stored values
                // whatever the request carries.
                existingInstrument.TimeMostRecentConnection = instrument.TimeMostRecentConnection;

                // The entity is already tracked from the query. Update marks all of its properties
                // as modified, so the save writes every column.
                db.Instruments.Update(existingInstrument);
                var result = await db.SaveChangesAsync();
                auditLogger.Log<int>(userId, DataAccess.ActivityCodes.Update, null, ObjectTypes.Instrument, Guid.Empty, existingInstrument.Id, existingInstrument.Id);

                // Returns the number of rows written as reported by SaveChangesAsync, normally 1
                // for a single instrument.
                return result;

            }
            catch (System.Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Replaces the stored default alarms of the instrument found by serial number with a JSON
        /// form of the posted list.
        /// </summary>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPut("{serial}/UpdateAlarms")]
        public async Task<ActionResult<int>> UpdateInstrumentAlarmsAsync(string serial, List<AlarmTargetSetting> alarms)
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            Guid userId = Guid.Parse((from x in claims where x.Type == "user_id" select x)?.FirstOrDefault()?.Value);
            try
            {
                // check you've been given a model
                if (alarms == null)
                {
                    // Only a null alarm list is rejected. An empty list is accepted and stored as
                    // an empty JSON array.
                    return BadRequest("No instrument specified for update.");
                }

                // Matches on serial number, not id. If several rows shared a serial, the first one
                // returned would be changed.
                var existingInstrument = db.Instruments.Where(inst => inst.SerialNumber == serial).FirstOrDefault();
                if (existingInstrument == null)
                {
                    return BadRequest("A Instrument with Id " + serial + " does not exist.");
                }

                // NullValueHandling.Ignore drops properties whose value is null, so code reading
                // DefaultAlarms must treat a missing property as null.
                string json = JsonConvert.SerializeObject(alarms, new JsonSerializerSettings {
                    NullValueHandling = NullValueHandling.Ignore
                });

                // The whole stored value is overwritten. Alarms already stored but absent from the
                // request are not kept.
                existingInstrument.DefaultAlarms = json;

                db.Instruments.Update(existingInstrument);
                var result = await db.SaveChangesAsync();
                auditLogger.Log<int>(userId, DataAccess.ActivityCodes.Update, null, ObjectTypes.Instrument, Guid.Empty, existingInstrument.Id, existingInstrument.Id);

                return result;
            }
            catch (System.Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        // DELETE
        /// <summary>
        /// Delete an Instrument.
        /// </summary>
        /// <param name="InstrumentId">Instrument Id</param>
        /// <returns></returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpDelete("{InstrumentId}")]
        public async Task<ActionResult<int>> DeleteInstrumentAsync(int InstrumentId)
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            Guid userId = Guid.Parse((from x in claims where x.Type == "user_id" select x)?.FirstOrDefault()?.Value);
            try
            {

                if (InstrumentId == 0)
                {
                    // Id 0 is rejected before any query runs.
                    return BadRequest("No instrument id specified for update.");
                }

                // Finds the row by key. An unknown id returns 400 rather than 404.
                var existingInstrument = db.Instruments.Where(inst => inst.Id == InstrumentId).FirstOrDefault();
                if (existingInstrument == null)
                {
                    return BadRequest(string.Format("An instrument with Id {0} does not exist.", InstrumentId));
                }

                db.Instruments.Remove(existingInstrument);
                var result = await db.SaveChangesAsync();
                // existingInstrument keeps its Id after removal, so the audit entry can still name
                // the deleted row.
                auditLogger.Log<int>(userId, DataAccess.ActivityCodes.Delete, null, ObjectTypes.Instrument, Guid.Empty, existingInstrument.Id, existingInstrument.Id);

                return result;

            }
            catch (System.Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Delete all unreferenced Instrument database records
        /// </summary>
        /// <returns></returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpDelete]
        public async Task<ActionResult<int>> DeleteAllInstrumentsAsync()
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            Guid userId = Guid.Parse((from x in claims where x.Type == "user_id" select x)?.FirstOrDefault()?.Value);
            try
            {
                // Instruments referenced by download activity are gathered here. InstrumentId is
                // nullable there, so nulls are filtered out before unwrapping.
                var idlist = db.ReadingDownloadActivity.Select(rm => rm.InstrumentId).Where(n => n != null).Select(n => n.Value).Distinct().ToList();
                // Adds instruments referenced by logging sessions. Together with the list above,
                // these are the references that spare an instrument from deletion.
                var inst2 = db.ReadingLoggingSessionInstruments.Select(lm => lm.InstrumentId).Distinct().ToList();

                // Union also removes duplicates, e.g. [1,2] with [2,3] gives [1,2,3].
                idlist = idlist.Union(inst2).ToList();

                // The query is deferred and is run by RemoveRange. If no references exist at all,
                // idlist is empty and every instrument is selected.
                var instlist = db.Instruments.Where(inst => idlist.Contains(inst.Id) == false);
                db.Instruments.RemoveRange(instlist);
                var result = await db.SaveChangesAsync();
                // A bulk delete has no single id, so -1 is logged in both id positions.
                auditLogger.Log<int>(userId, DataAccess.ActivityCodes.Delete, null, ObjectTypes.Instrument, Guid.Empty, -1, -1L);
                // Returns the count of instruments removed. This is 0 when every instrument is
                // referenced.
                return result;
            }
            catch (System.Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Query for the module history of an instrument
        /// </summary>
        /// <param name="serial">serial number of the instrument</param>
        /// <returns>Module history</returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpGet("{serial}/ModuleHistory")]
        public async Task<public_InstrumentModulesHistory> GetInstrumentModulesHistory(string serial)
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            // Parsing here makes requests without a parseable user_id claim fail before the query
            // runs.
            Guid userId = Guid.Parse((from x in claims where x.Type == "user_id" select x)?.FirstOrDefault()?.Value);

            var list = new public_InstrumentModulesHistory();
            // Returns both current and past fittings for the serial. No OrderBy is applied, so the
            // order is whatever the database returns.
            var dbList = db.InstrumentModulesHistory.Where(x => x.InstrumentSerial == serial).ToList();
            foreach (var item in dbList)
            {
                list.Add(new InstrumentModuleRecord()
                {
                    InstrumentSerial = item.InstrumentSerial,
                    ModuleSerial = item.ModuleSerial,
                    Position = item.Position,
                    CurrentlyFitted = item.CurrentlyFitted,
                    TimeFitted = item.TimeFitted
                });
            }

            // An unknown serial yields an empty history rather than an error.
            return list;
        }

        /// <summary>
        /// Update the record of instrument and channel type modules fitted to an instrument as defined in the instrument serial.
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPost("{serial}/ModuleHistory")]
        public async Task<ActionResult<int>> UpdateInstrumentModulesHistory(string serial, public_InstrumentModulesHistory list)
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            Guid userId = Guid.Parse((from x in claims where x.Type == "user_id" select x)?.FirstOrDefault()?.Value);

            try
            {
                // For each posted item, the module currently fitted at the same position is found.
                // If position 2 holds module A and the item says B, A is marked not fitted and a
                // new fitted row for B is added. If the item says A, nothing changes. An empty
                // position just gets a new row. A null list throws inside the try and returns
                // BadRequest.
                foreach (var item in list)
                {
                    // update previous fitted module
                    var preExistingModuleRecord = db.InstrumentModulesHistory.Where(x => x.InstrumentSerial == serial && x.Position == item.Position && x.CurrentlyFitted == true).FirstOrDefault();
                    if (preExistingModuleRecord != null)
                    {
                        // Same module still fitted: the existing row and its original TimeFitted
                        // are kept, and no duplicate is added.
                        if (preExistingModuleRecord.ModuleSerial == item.ModuleSerial)
                            continue;

                        // The old row is kept with CurrentlyFitted false, so the history of
                        // earlier modules is preserved.
                        preExistingModuleRecord.CurrentlyFitted = false;
                        db.InstrumentModulesHistory.Update(preExistingModuleRecord);
                    }
                    // The serial from the route is stored, and item.InstrumentSerial is ignored.
                    // TimeFitted comes from the request, not the server clock.
                    db.InstrumentModulesHistory.Add(new InstrumentModulesHistory()
                    {
                        InstrumentSerial = serial,
                        ModuleSerial = item.ModuleSerial,
                        Position = item.Position,
                        CurrentlyFitted = true,
                        TimeFitted = item.TimeFitted
                    });

                }
                // All flag changes and inserts from the loop are saved in this single call.
                var result = await db.SaveChangesAsync();

                // The count covers updated and inserted rows together, e.g. one replaced module
                // gives 2 and an unchanged list gives 0.
                return result;
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
