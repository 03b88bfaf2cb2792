/*
 * Exposes create, read, update and soft-delete operations for sample points over HTTP. Reads go to
 * the injected sample point access service, while the write actions work directly on the database
 * context. The writes keep a label unique among non-deleted sample points of the same top-level
 * group and store each property value in an integer, number or string column chosen by its data
 * type. Write actions require an OpenIddict-validated token, take the caller's id from its user_id
 * claim and record an audit entry after a successful save (for creation, only when properties were
 * supplied). Exceptions are logged and returned as bad requests, except in the existence check,
 * which answers false.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using OpenIddict.Validation.AspNetCore;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    [Route("api/[controller]")]
    public class SamplePointsController : Controller
    {
        private readonly IConfiguration configuration;
        private readonly OBLAVIKGasAnalyserManagerContext DatabaseContext;
        private readonly ISamplePointConfiguration spCfg;
        private readonly ISamplePointAccess spAccess;

        private ILogger logger;
        /// <summary>
        /// Receives the create, update and delete audit entries, keyed by the caller's user id.
        /// </summary>
        private IActivityLogger auditLogger;

        public SamplePointsController(Microsoft.Extensions.Configuration.IConfiguration cfg, OBLAVIK.Melletor.GasAnalyserManager.DataAccess.OBLAVIKGasAnalyserManagerContext context, ILogger<SamplePointsController> logging, IActivityLogger auditLog, ISamplePointConfiguration spCfg, ISamplePointAccess spAccess)
        {
            this.configuration = cfg;
            this.DatabaseContext = context;
            this.logger = logging;
            this.auditLogger = auditLog;

            this.spCfg = spCfg;
            this.spAccess = spAccess;
        }

        // GET: api/<controller>
        [HttpGet]
        public async Task<ActionResult<SamplePointCollection>> Index(int? siteId, int? groupId)
        {
            try
            {
                // Both filters are optional query values passed through unchanged; the access
                // service decides how a null filter is treated.
                var result = await this.spAccess.GetSamplePointsAsync(siteId, groupId);
                return result;
            }
            catch (Exception e)
            {
                logger.LogError("Exception:" + e.Message + " from " + e.StackTrace);
                return BadRequest(e.Message);
            }
        }

        // GET: api/<controller>/IsExistsSamplePoints/{siteId}/{groupId}
        [HttpGet("IsExistsSamplePoints/{siteId}/{groupId}")]
        public async Task<bool> IsExistsSamplePointsAsync(int? siteId, int? groupId)
        {
            try
            {
                // Any failure in the lookup is logged and reported as false, so the caller sees
                // the same answer as when no sample points exist.
                var result = await this.spAccess.IsExistsSamplePointsAsync(siteId, groupId);
                return result;
            }
            catch(Exception e)
            {
                logger.LogError("Exception:" + e.Message + " from " + e.StackTrace);
                return false;
            }
        }

        // GET api/<controller>/5
        [HttpGet("{samplePointId}")]
        public async Task<ActionResult<SamplePoint>> Get(int samplePointId)
        {
            try
            {
                // The access service is asked for a single id and the first element of its result
                // is returned; an exception raised while fetching or indexing it is logged and
                // returned as a bad request.
                var spc = await this.spAccess.GetSamplePointsAsync(new int[] { samplePointId });
                return spc[0];

            }
            catch(Exception e)
            {
                logger.LogError("Exception:" + e.Message + " from " + e.StackTrace);
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Gets the NoID sample point.
        /// </summary>
        /// <returns></returns>
        [HttpGet("NoID")]
        public ActionResult<SamplePoint> GetNoId()
        {
            try
            {
                return this.spAccess.GetNoID();
            }
            catch (Exception e)
            {
                logger.LogError("Exception:" + e.Message + " from " + e.StackTrace);
                return BadRequest(e.Message);
            }
        }

        // POST api/<controller>/Create
        [Authorize(AuthenticationSchemes = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPost("Create")]
        public async Task<ActionResult<int>> CreateNewSamplePoint([FromBody] SamplePoint samplePoint)
        {
            // Get the user id from the rest call
            IEnumerable<Claim> claims = this.ControllerContext.HttpContext.User.Claims;
            // The caller's user id is parsed as a Guid from the user_id claim for the audit entry;
            // this runs before the try block, so its exceptions are not caught by the handler
            // below.
            var userId = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            try
            {
                // Zero is treated as not set for both parent group ids, and each must be supplied
                // before anything is written.
                if (samplePoint.ParentTopLevelGroupId == 0)
                {
                    return BadRequest("No top level group specified as owner of ID.");
                }

                if (samplePoint.ParentSecondLevelGroupId == 0)
                {
                    return BadRequest("No second level group specified as owner of ID.");
                }

                // Check the id to be added doesn't already exist
                var n = this.DatabaseContext.SamplePoints.Where(sp => sp.Label == samplePoint.Label && sp.ParentTopLevelGroupId == samplePoint.ParentTopLevelGroupId && sp.TimeDeletedUtc.HasValue == false).Select(sp => sp.Id).Count();

                // The group is looked up only to put the site name in the duplicate message; if it
                // is missing, the null-conditional makes the name print as empty.
                var tlg = this.DatabaseContext.TopLevelGroups.FirstOrDefault(s => s.Id == samplePoint.ParentTopLevelGroupId);
                // n counts non-deleted sample points with the same label in the same top-level
                // group. Soft-deleted ones are ignored, so a deleted label can be reused: if A1
                // exists in group 3 but is deleted, creating A1 in group 3 succeeds.
                if (n > 0)
                {
                    return BadRequest("The ID " + samplePoint.Label + " already exists in site " + tlg?.Name);
                }

                // Only the core columns are set here. The record is saved on its own first so the
                // database assigns its Id, which the property rows need.
                var dbRec = new OBLAVIK.Melletor.GasAnalyserManager.DataAccess.SamplePoints()
                {
                    Order = samplePoint.Order,
                    Label = samplePoint.Label,
                    TimeCreatedUtc = DateTime.UtcNow,
                    CreationMethod = samplePoint.CreationMethod,
                    ParentTopLevelGroupId = samplePoint.ParentTopLevelGroupId,
                    ParentSecondLevelGroupId = samplePoint.ParentSecondLevelGroupId
                };

                DatabaseContext.SamplePoints.Add(dbRec);

                var result = await this.DatabaseContext.SaveChangesAsync();
                // SaveChangesAsync returns the number of rows written; zero means the sample point
                // was not stored.
                if (result <= 0)
                {
                    return BadRequest(string.Format("ID {0} in group {1} could not be saved", samplePoint.Label, samplePoint.ParentSecondLevelGroupId));
                }

                // Property values are attached through the navigation collection of the
                // now-tracked record and persisted by a second save.
                foreach (var prop in samplePoint.PropertyList)
                {
                    logger.LogInformation(String.Format("{0}: {1}", dbRec.Id, prop.PropertyTypeId));
                    // dbRec.Id holds the key generated by the first save, so each value row is
                    // linked explicitly.
                    var newSpProp = CreateSamplePointPropertyValue(dbRec.Id, prop);
                    dbRec.SamplePointPropertyValues.Add(newSpProp);
                }

                // With an empty property list no second save happens and no audit entry is
                // written, but the new Id is still returned.
                if (samplePoint.PropertyList.Any())
                {
                    var res = await this.DatabaseContext.SaveChangesAsync();

                    if (res > 0)
                    {
                        // The generated Id is copied into the request object so the audit entry
                        // records it.
                        samplePoint.Id = dbRec.Id;
                        this.auditLogger.Log(userId, ActivityCodes.Create, null, ObjectTypes.SamplePoint, Guid.Empty, samplePoint, dbRec.Id);
                    }
                    else
                    {
                        return BadRequest(string.Format("ID {0} in group {1} could not be saved", samplePoint.Label, samplePoint.ParentSecondLevelGroupId));
                    }
                }

                return dbRec.Id;
            }
            catch (Exception e)
            {
                logger.LogError("Exception:" + e.Message + " from " + e.StackTrace);
                return BadRequest(e.Message);
            }
        }

        // PUT api/<controller>/Update
        [Authorize(AuthenticationSchemes = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPut("Update")]
        public async Task<ActionResult<int>> UpdateSamplePoint([FromBody] SamplePoint samplePoint)
        {
            // Get the user id from the rest call
            IEnumerable<Claim> claims = this.ControllerContext.HttpContext.User.Claims;
            var userId = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            try
            {
                // Find looks the record up by primary key and returns a tracked entity, so the
                // assignments below become updates when saved.
                var dbRec = this.DatabaseContext.SamplePoints.Find(samplePoint.Id);
                if (dbRec != null)
                {
                    // A soft-deleted record falls through to NotFound, the same as a missing one.
                    if (dbRec.TimeDeletedUtc.HasValue == false)
                    {
                        // Check the id to be changed for this record doesn't already exist
                        var n = this.DatabaseContext.SamplePoints.Where(sp => sp.Label == samplePoint.Label && sp.ParentTopLevelGroupId == samplePoint.ParentTopLevelGroupId && sp.TimeDeletedUtc.HasValue == false && sp.Id != samplePoint.Id).Select(sp => sp.Id).Count();

                        // This is the same uniqueness rule as creation, but the record's own Id is
                        // excluded so that keeping an unchanged label is allowed.
                        var tlg = this.DatabaseContext.TopLevelGroups.FirstOrDefault(s => s.Id == samplePoint.ParentTopLevelGroupId);
                        if (n > 0)
                        {
                            return BadRequest("The ID " + samplePoint.Label + " already exists in site " + tlg?.Name);
                        }

                        // CreationMethod and TimeCreatedUtc are left as stored; only order, label,
                        // parent groups and modification time change.
                        dbRec.Order = samplePoint.Order;
                        dbRec.Label = samplePoint.Label;
                        dbRec.TimeModifiedUtc = DateTime.UtcNow;
                        dbRec.ParentSecondLevelGroupId = samplePoint.ParentSecondLevelGroupId;
                        dbRec.ParentTopLevelGroupId = samplePoint.ParentTopLevelGroupId;

                        // Stored values are loaded explicitly and reconciled with the incoming
                        // list by property type id. Matched rows are overwritten, unmatched stored
                        // rows are deleted, and incoming entries still carrying Id 0 are inserted.
                        // For example, stored types {1, 2} and incoming {2, 3}, both with Id 0,
                        // give type 2 updated, type 1 deleted and type 3 added.
                        dbRec.SamplePointPropertyValues = this.DatabaseContext.SamplePointPropertyValues.Where(x => x.SamplePointId == samplePoint.Id).ToList();
                        List<OBLAVIK.Melletor.GasAnalyserManager.DataAccess.SamplePointPropertyValues> forDeleteDbspProperties = new List<OBLAVIK.Melletor.GasAnalyserManager.DataAccess.SamplePointPropertyValues>();

                        foreach (var dbsppv in dbRec.SamplePointPropertyValues)
                        {
                            // Is this sample point property coming in the update
                            var updatedProp = samplePoint.PropertyList.FirstOrDefault(pv => pv.PropertyTypeId == dbsppv.SamplePointPropertyTypeId);
                            if (updatedProp != null)
                            {
                                // Copying the stored Id onto the incoming entry marks it as
                                // handled, so the insert loop below skips it.
                                updatedProp.Id = dbsppv.Id;
                                // All three value columns are cleared first so that only the
                                // column matching the data type holds a value, even if the data
                                // type differs from the one last saved.
                                dbsppv.IntValue = null;
                                dbsppv.StringValue = null;
                                dbsppv.NumberValue = null;
                                // PropertyDataTypeId is cast to DataType. A flag becomes 1 or 0,
                                // option and flow device types are stored as integers, and any
                                // unlisted type falls back to text.
                                switch ((DataType)updatedProp.PropertyDataTypeId)
                                {
                                    case DataType.Int32:
                                        // If a conversion throws, the catch block rejects the
                                        // whole update and nothing is saved.
                                        dbsppv.IntValue = Convert.ToInt32(updatedProp.Value);
                                        break;

                                    case DataType.Float:
                                        var dbl = Convert.ToDouble(updatedProp.Value);
                                        dbsppv.NumberValue = dbl;
                                        break;

                                    case DataType.Flag:
                                        dbsppv.IntValue = (Convert.ToBoolean(updatedProp.Value) == true ? 1 : 0);
                                        break;

                                    case DataType.Text:
                                        dbsppv.StringValue = Convert.ToString(updatedProp.Value);
                                        break;

                                    case DataType.FlowDeviceType:
                                    case DataType.Option:
                                        dbsppv.IntValue = Convert.ToInt32(updatedProp.Value);
                                        break;
                                    default:
                                        dbsppv.StringValue = Convert.ToString(updatedProp.Value);
                                        break;
                                }
                            }
                            else
                            {
                                // No longer configured remove from database
                                forDeleteDbspProperties.Add(dbsppv);
                            }
                        }

                        // Removals happen after the loop so that nothing alters the collection
                        // while it is being enumerated.
                        foreach (var del in forDeleteDbspProperties)
                        {
                            this.DatabaseContext.SamplePointPropertyValues.Remove(del);
                        }

                        // Add any new properties
                        foreach (var sppv in samplePoint.PropertyList)
                        {
                            // Entries not matched above keep Id 0 and are new for this sample
                            // point.
                            if (sppv.Id == 0)
                            {
                                var newDbspv = CreateSamplePointPropertyValue(samplePoint.Id, sppv);
                                dbRec.SamplePointPropertyValues.Add(newDbspv);
                            }
                        }

                        // One save commits the record changes, value updates, deletions and
                        // insertions together.
                        var saveResult = await this.DatabaseContext.SaveChangesAsync();

                        // TimeModifiedUtc always changes, so a successful save writes at least the
                        // sample point row.
                        if (saveResult > 0)
                        {
                            // The audit entry carries the incoming object, whose matched
                            // properties now hold their stored Ids.
                            this.auditLogger.Log(userId, ActivityCodes.Update, null, ObjectTypes.SamplePoint, Guid.Empty, samplePoint, samplePoint.Id);
                            return this.Ok();
                        }
                        else
                        {
                            return BadRequest(string.Format("ID {0} in existing group {1} could not be updated.", samplePoint.Label, samplePoint.ParentSecondLevelGroupId));
                        }
                    }
                }

                return this.NotFound();
            }
            catch (Exception e)
            {
                logger.LogError("Exception:" + e.Message + " from " + e.StackTrace);
                return BadRequest(e.Message);
            }
        }

        // DELETE api/<controller>/Delete/5
        [Authorize(AuthenticationSchemes = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpDelete("Delete/{samplePointId}")]
        public async Task<ActionResult> DeleteSamplePoint(int samplePointId)
        {
            // Get the user id from the rest call
            IEnumerable<Claim> claims = this.ControllerContext.HttpContext.User.Claims;
            var userId = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            try
            {
                var samplePoint = this.DatabaseContext.SamplePoints.Find(samplePointId);
                if (samplePoint != null)
                {
                    // Deletion is a soft delete: the row stays and TimeDeletedUtc marks it. That
                    // removes it from the uniqueness checks, makes updates return NotFound, and
                    // makes a second delete return NotFound with a message.
                    if (samplePoint.TimeDeletedUtc.HasValue)
                    {
                        return NotFound("Already deleted");
                    }
                    else
                    {
                        samplePoint.TimeDeletedUtc = DateTime.UtcNow;
                        // Update marks the tracked entity as modified so the save writes the
                        // deletion timestamp.
                        this.DatabaseContext.SamplePoints.Update(samplePoint);
                    }

                    var result = await this.DatabaseContext.SaveChangesAsync();

                    if (result > 0)
                    {
                        this.auditLogger.Log(userId, ActivityCodes.Delete, null, ObjectTypes.SamplePoint, Guid.Empty, samplePoint, samplePointId);
                        return this.Ok();
                    }
                    else
                    {
                        return BadRequest(string.Format("ID {0} in group {1} could not be deleted.", samplePoint.Label, samplePoint.ParentSecondLevelGroupId));
                    }
                }

                return this.NotFound();
            }
            catch (Exception e)
            {
                logger.LogError("Exception:" + e.Message + " from " + e.StackTrace);
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Builds a new value row linked to the given sample point and property type, putting the
        /// value into one column chosen by its data type with the same mapping as the update path.
        /// </summary>
        private SamplePointPropertyValues CreateSamplePointPropertyValue(int samplePointId, SamplePointPropertyValue p)
        {
            var newSpProp = new SamplePointPropertyValues() { SamplePointId = samplePointId, SamplePointPropertyTypeId = p.PropertyTypeId };

            // A null value leaves all three value columns null, so the row only records that the
            // property is present.
            if (p.Value != null)
            {
                switch ((DataType)p.PropertyDataTypeId)
                {
                    case DataType.Int32:
                        newSpProp.IntValue = Convert.ToInt32(p.Value);
                        break;

                    case DataType.Float:
                        var dbl = Convert.ToDouble(p.Value);
                        newSpProp.NumberValue = dbl;
                        break;

                    case DataType.Flag:
                        newSpProp.IntValue = (Convert.ToBoolean(p.Value) == true ? 1 : 0);
                        break;

                    case DataType.Text:
                        newSpProp.StringValue = Convert.ToString(p.Value);
                        break;

                    case DataType.FlowDeviceType:
                    case DataType.Option:
                        newSpProp.IntValue = Convert.ToInt32(p.Value);
                        break;
                    default:
                        newSpProp.StringValue = Convert.ToString(p.Value);
                        break;
                }
            }

            return newSpProp;
        }
    }
}
