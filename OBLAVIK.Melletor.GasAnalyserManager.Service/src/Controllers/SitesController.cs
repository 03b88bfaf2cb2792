using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Software.Management.Client;
using OBLAVIK.Software.Management.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class SitesController : Controller
    {
        /// <summary>
        /// Request-scoped EF context. Every read and write in this controller goes through it, and
        /// each endpoint commits with a single SaveChangesAsync.
        /// </summary>
        private readonly OBLAVIKGasAnalyserManagerContext db;

        /// <summary>
        /// Writes one audit entry after each successful create, update or delete.
        /// </summary>
        private IActivityLogger auditLogger;

        /// <summary>
        /// Looks up sample points by site and label for GetBySiteAndLabels.
        /// </summary>
        private readonly ISamplePointAccess spAccess;

        /// <summary>
        /// Used only to log failures from the sample point lookup.
        /// </summary>
        private ILogger logger;

        /// <summary>
        /// Instantiate an instance of the SitesController.
        /// </summary>
        /// <param name="db">Injected data context.</param>
        ///<param name="auditLog">Injected enterprise service activity logger.</param>
        ///<param name="spAccess">Injected samplepoint access class</param>
        ///<param name="logging">Injected logging instance</param>
        public SitesController(OBLAVIKGasAnalyserManagerContext db, IActivityLogger auditLog, ISamplePointAccess spAccess,
            ILogger<SitesController> logging)
        {
            // Store the injected services for use by the endpoints.
            this.db = db;

            this.auditLogger = auditLog;

            this.spAccess = spAccess;

            logger = logging;
        }

        /// <summary>
        /// An API endpoint to get all the top level groups to use as Sites.
        /// </summary>
        /// <param name="levels">Optional parameter to return sub-levels.</param>
        /// <returns>An Action Result that returns a TopLevelGroupList.</returns>
        [HttpGet]
        public async Task<ActionResult<TopLevelGroupList>> AllSites(int? levels)
        {
            // Create the return object.
            TopLevelGroupList topLevelList = new TopLevelGroupList();

            // Extract all the top level groups.
            List<TopLevelGroups> gasAnalyserManagerGroups = new List<TopLevelGroups>();
            // All site rows are loaded, deleted ones included. Deleted sites are filtered in
            // memory below, so the response never lists them.
            gasAnalyserManagerGroups = await db.TopLevelGroups.ToListAsync();

            // Each site costs extra queries: one for the Id 1 check and one for sub-groups when
            // levels is above 1.
            foreach (TopLevelGroups site in gasAnalyserManagerGroups)
            {

                // Check if we are looking at current profile (i.e Id ==1) and hide it if it has no SamplePoints assigned
                if (site.Id == 1)
                {
                    // Take(1) turns this into an existence test, so only one id is read however
                    // many sample points the site has.
                    List<int> hasSamplePoints = await db.SamplePoints.Where(sp => sp.ParentTopLevelGroupId == 1).Select(sp => sp.Id).Take(1).ToListAsync();
                    // The site with Id 1 is shown only while at least one sample point has it as
                    // ParentTopLevelGroupId.
                    if (hasSamplePoints.Count == 0)
                    {
                        // Skipping here also skips its sub-groups, even when levels asks for them.
                        continue;
                    }
                }

                // Only add here if this group has not been deleted.
                if (!site.DateDeletedUtc.HasValue)
                {
                    // Deserialize the questions.
                    List<Question> topGroupQuestions =
                        site.SiteQuestions == null ? null : JsonConvert
                            .DeserializeObject<List<Question>>(site.SiteQuestions,
                                new JsonSerializerSettings
                                {
                                    NullValueHandling = NullValueHandling.Ignore
                                });
                    // Create a level 1 group entry.
                    TopLevelGroup level1Group = new TopLevelGroup
                    {
                        Id = site.Id,
                        Address = site.Address,
                        ContactName = site.ContactName,
                        DateCreatedUTC = site.DateCreatedUtc,
                        DateModifiedUTC = site.DateModifiedUtc,
                        Email = site.Email,
                        IdFormat = site.SamplePointIdTemplate,
                        Latitude = site.Latitude,
                        Longitude = site.Longitude,
                        Name = site.Name,
                        Phone = site.Phone,
                        Questions = topGroupQuestions
                    };

                    // Add this group.
                    topLevelList.Add(level1Group);

                    // Should we also add sub-levels?
                    if (levels > 1)
                    {
                        // Get the sub-level list.
                        List<SecondLevelGroups> subList = await db.SecondLevelGroups
                            .Where(siteGroup => siteGroup.TopLevelGroupId == site.Id).ToListAsync();

                        // Add each to the list.
                        level1Group.Groups = new SecondLevelGroupList { };

                        // The Groups list is created whenever levels is above 1. A site with no
                        // live sub-groups returns an empty list rather than null. A null or
                        // missing levels compares false, so no sub-groups are loaded.
                        foreach (var subLevel in subList)
                        {
                            // Only add here if this group has not been deleted.
                            if (!subLevel.DateDeletedUtc.HasValue)
                            {
                                // ParentId is taken from the site entry just built, which has the
                                // same value as subLevel.TopLevelGroupId.
                                level1Group.Groups.Add(new SecondLevelGroup
                                {
                                    Id = subLevel.Id,
                                    ParentId = level1Group.Id,
                                    DateCreatedUTC = subLevel.DateCreatedUtc,
                                    DateModifiedUTC = subLevel.DateModifiedUtc,
                                    Name = subLevel.Name
                                });
                            }
                        }
                    }
                }
            }

            // Now return everything.
            return topLevelList;
        }

        /// <summary>
        /// An API endpoint to get the names of all the top level groups used as Sites.
        /// </summary>
        /// <returns>A list of site names.</returns>
        [HttpGet("SitesNames")]
        public async Task<ActionResult<List<string>>> SitesNames()
        {
            // Extract all the top level groups.
            var siteNames = await db.TopLevelGroups.Select(x => x.Name).ToListAsync();

            // Now return everything.
            return siteNames;
        }

        /// <summary>
        /// Returns a specific site by Id.
        /// </summary>
        /// <param name="id">The required Id of the site.</param>
        /// <param name="levels">Optional parameter to return sub-levels.</param>
        /// <returns>An Action Result that returns a TopLevelGroupList.</returns>
        [HttpGet("{id}")]
        public async Task<ActionResult<TopLevelGroupList>> Index(int? id, int? levels)
        {
            // Create the return object.
            TopLevelGroupList topLevelList = new TopLevelGroupList();

            // Extract the top level group(s).
            List<TopLevelGroups> topLevelItems = new List<TopLevelGroups>();

            // With no id, every site is returned, deleted ones included. The deleted check below
            // applies only to a single lookup.
            if (!id.HasValue) // Get all.
            {
                // Unlike AllSites, this path neither hides deleted sites nor treats the site with
                // Id 1 specially.
                topLevelItems = await db.TopLevelGroups.ToListAsync();
            }
            else // Get a specific one.
            {
                // FindAsync looks in the context's tracked entities first and queries the database
                // only when the row is not tracked.
                TopLevelGroups requiredGroup = await db.TopLevelGroups.FindAsync(id.Value);

                // Have we found this entry?
                if (requiredGroup == null)
                {
                    // An unknown id and a deleted site both return 404, but with different
                    // messages.
                    return NotFound($"Site with id {id} does not exist.");
                }

                // Has this site been deleted?
                if (requiredGroup.DateDeletedUtc.HasValue)
                {
                    // Soft-deleted rows stay in the table. Only DateDeletedUtc marks them as gone.
                    return NotFound($"Site with id {id} has been deleted.");
                }

                // Add this group to the list.
                topLevelItems.Add(requiredGroup);
            }

            // Now recursively construct the objects.
            foreach (var site in topLevelItems)
            {
                // Deserialize the questions.
                List<Question> topGroupQuestions =
                    string.IsNullOrEmpty(site.SiteQuestions)
                        ? null
                        : JsonConvert.DeserializeObject<List<Question>>(site.SiteQuestions);

                // Create a level 1 group entry.
                TopLevelGroup level1Group = new TopLevelGroup
                {
                    Id = site.Id,
                    Address = site.Address,
                    ContactName = site.ContactName,
                    DateCreatedUTC = site.DateCreatedUtc,
                    DateModifiedUTC = site.DateModifiedUtc,
                    Email = site.Email,
                    IdFormat = site.SamplePointIdTemplate,
                    Latitude = site.Latitude,
                    Longitude = site.Longitude,
                    Name = site.Name,
                    Phone = site.Phone,
                    Questions = topGroupQuestions
                };

                // Add this group.
                topLevelList.Add(level1Group);

                // Should we also add sub-levels?
                if (levels > 1)
                {
                    // Get the sub-level list.
                    List<SecondLevelGroups> subList = await db.SecondLevelGroups
                        .Where(siteGroup => siteGroup.TopLevelGroupId == site.Id).ToListAsync();

                    // Add each to the list.
                    level1Group.Groups = new SecondLevelGroupList { };

                    // Deleted sub-groups are skipped. Levels of 2 or more both produce just this
                    // one extra level.
                    foreach (var subLevel in subList)
                    {
                        // Only add here if this group has not been deleted.
                        if (!subLevel.DateDeletedUtc.HasValue)
                        {
                            // Same mapping as in AllSites, so the two endpoints return sub-groups
                            // in the same shape.
                            level1Group.Groups.Add(new SecondLevelGroup
                            {
                                Id = subLevel.Id,
                                ParentId = level1Group.Id,
                                DateCreatedUTC = subLevel.DateCreatedUtc,
                                DateModifiedUTC = subLevel.DateModifiedUtc,
                                Name = subLevel.Name
                            });
                        }
                    }
                }
            }

            // Now return everything.
            return topLevelList;
        }

        /// <summary>
        /// An API endpoint to get all the groups that belong to the selected site
        /// </summary>
        /// <param name="id">The site Id</param>
        /// <returns>An Action Result that returns a second level group list.</returns>
        [HttpGet("{id}/Groups")]
        public async Task<ActionResult<SecondLevelGroupList>> GetSiteGroups(int id)
        {
            // Create the return object.
            var subLevelList = new SecondLevelGroupList { };

            //Extract all the specific sub groups for a selected top group and return all active sub-groups
            var secondLevelGroups = db.SecondLevelGroups.Where(x => x.TopLevelGroupId == id).ToList();
            // No check is made that the site exists or is live. An unknown id or a deleted site
            // gives an empty list rather than 404.
            foreach (var g in secondLevelGroups)
            {
                // Only add here if this group has not been deleted.
                if (!g.DateDeletedUtc.HasValue)
                {
                    // Add it to the list.
                    var secondLevelGroup = new SecondLevelGroup
                    {
                        Id = g.Id,
                        ParentId = g.TopLevelGroupId,
                        DateCreatedUTC = g.DateCreatedUtc,
                        DateModifiedUTC = g.DateModifiedUtc,
                        Name = g.Name
                    };
                    // Only sub-groups without a DateDeletedUtc are returned.
                    subLevelList.Add(secondLevelGroup);
                }
            }

            // Now return everything.
            return subLevelList;
        }

        /// <summary>
        /// An API endpoint to get all the groups.
        /// </summary>
        /// <returns>An Action Result that returns a second level group list.</returns>
        [HttpGet("Groups")]
        public async Task<ActionResult<SecondLevelGroupList>> GetAllGroups()
        {
            // Create the return object.
            var subLevelList = new SecondLevelGroupList { };

            //Extract all the sub groups and return all active sub-groups
            foreach (var g in db.SecondLevelGroups)
            {
                // Only add here if this group has not been deleted.
                if (!g.DateDeletedUtc.HasValue)
                {
                    // Add it to the list.
                    var secondLevelGroup = new SecondLevelGroup
                    {
                        Id = g.Id,
                        ParentId = g.TopLevelGroupId,
                        DateCreatedUTC = g.DateCreatedUtc,
                        DateModifiedUTC = g.DateModifiedUtc,
                        Name = g.Name
                    };
                    // The whole SecondLevelGroups set is enumerated and filtered in memory, so
                    // every row is read.
                    subLevelList.Add(secondLevelGroup);
                }
            }
            
            // Now return everything.
            return subLevelList;
        }

        /// <summary>
        /// An API endpoint to get the SamplePoints of a site by their labels
        /// </summary>
        /// <param name="siteId">The site Id</param>
        /// <param name="listOfLabels">The list of labels in the body of the request</param>
        /// <returns>An Action Result that returns  a sample point collection</returns>
        [HttpGet("{siteId}/SamplePoints")]
        public async Task<ActionResult<SamplePointCollection>> GetBySiteAndLabels(int siteId,
            [FromBody] string[] listOfLabels)
        {
            // Any failure in the lookup becomes a 400 carrying the exception message.
            try
            {
                // The labels are read from the request body even though this is a GET endpoint.
                var result = await spAccess.GetSamplePointsAsync(siteId, listOfLabels);
                
                // return the samplePointCollection.
                return result;
            }
            catch (Exception e)
            {
                // The exception is logged before the response is built, so its stack trace appears
                // in the server log only.
                logger.LogError("Exception:" + e.Message + " from " + e.StackTrace);
                // The caller sees only the exception message.
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Create Site API endpoint.
        /// <param name="topLevelGroup">The details of the site to create.</param>
        /// </summary>
        [Authorize(AuthenticationSchemes = "OpenIddict.Validation.AspNetCore")]
        [HttpPost("Create")]
        public async Task<ActionResult<int>> CreateSiteAsync(TopLevelGroup topLevelGroup)
        {
            // Claims of the user authenticated by the OpenIddict validation scheme named in the
            // Authorize attribute.
            var claims = ControllerContext.HttpContext.User.Claims;
            
            // The caller id comes from the "user_id" claim of the validated token. If the claim is
            // absent, the value passed to the Guid constructor is null and the constructor throws.
            // This line sits outside the try block, so that exception is not turned into a
            // BadRequest here.
            Guid user = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            // Failures while saving or logging become a 400 with the exception message.
            try
            {
                // A missing body is rejected before any database access.
                if (topLevelGroup == null)
                {
                    // The message is returned as plain text, unlike the problem details used by
                    // CreateGroupAsync.
                    return BadRequest("No top level group specified for creation.");
                }

                // A non-zero Id is rejected so that the database assigns the key on insert.
                if (topLevelGroup.Id != 0)
                {
                    // Because of this rule, SamplePointProfileId below is always set from an Id of
                    // 0.
                    return BadRequest("The Id of the TopLevelGroup must be 0 when creating a new one.");
                }

                // Names are compared only with live sites, so a new site may reuse the name of a
                // deleted one.
                var foundSiteNames = db.TopLevelGroups
                    .Where(tlg => tlg.DateDeletedUtc == null && String.Compare(tlg.Name, topLevelGroup.Name) == 0)
                    .Select(tlg => tlg.Id).Count();
                // Any live site with the same name blocks the create.
                if (foundSiteNames > 0)
                {
                    // The request is rejected before anything is added to the context.
                    return BadRequest("The Name of the specified new group already exists.");
                }

                // Create the index and add the entry to the gas analyser database.
                TopLevelGroups siteRecord = new TopLevelGroups()
                {
                    Address = topLevelGroup.Address,
                    ContactName = topLevelGroup.ContactName,
                    DateCreatedUtc = DateTime.UtcNow,
                    DateModifiedUtc = null,
                    Email = topLevelGroup.Email,
                    Latitude = topLevelGroup.Latitude,
                    Longitude = topLevelGroup.Longitude,
                    Name = topLevelGroup.Name,
                    SiteQuestions = JsonConvert.SerializeObject(topLevelGroup.Questions),
                    SamplePointProfileId = topLevelGroup.Id,
                    Phone = topLevelGroup.Phone,
                    SamplePointIdTemplate = topLevelGroup.IdFormat
                };

                // The key is filled in on siteRecord by SaveChangesAsync, so the id is read after
                // the save.
                db.TopLevelGroups.Add(siteRecord);
                // The audit entry is written only after the save succeeds, so a failed insert is
                // never logged.
                int changes = await db.SaveChangesAsync();
                
                // Log activity
                auditLogger.Log<TopLevelGroups>(user,
                    ActivityCodes.Create, // Activity type
                    null, // Message
                    ObjectTypes.TLG, // Object type
                    Guid.Empty, // Object guid
                    siteRecord,
                    siteRecord.Id
                );

                // All good.
                return siteRecord.Id;
            }
            catch (Exception e)
            {
                // Oops!
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Update Site API endpoint.
        /// <param name="topLevelGroup">The details of the site to update.</param>
        /// </summary>
        [Authorize(AuthenticationSchemes = "OpenIddict.Validation.AspNetCore")]
        [HttpPut("Update")]
        public async Task<ActionResult<int>> UpdateSiteAsync(TopLevelGroup topLevelGroup)
        {
            // Reads the caller's claims for the audit entry.
            var claims = ControllerContext.HttpContext.User.Claims;
            // A missing "user_id" claim throws here, outside the try block.
            Guid user = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);
            
            // Failures become a 400 with the exception message.
            try
            {
                // A missing body is rejected before any database access.
                if (topLevelGroup == null)
                {
                    // Plain text 400.
                    return BadRequest("No top level group specified for update.");
                }

                // Id 0 marks a new site, so it cannot name one to update.
                if (topLevelGroup.Id == 0)
                {
                    // The request is rejected before any database access.
                    return BadRequest("The Id of the TopLevelGroup must not be 0 when updating");
                }

                // First() throws when no row matches, so a missing site ends up in the catch block
                // and returns BadRequest with the exception message. The null check below is only
                // reached when a row exists.
                TopLevelGroups existingSite = db.TopLevelGroups.Where(tlg => tlg.Id == topLevelGroup.Id).First();

                // First() throws when no row matches, so this branch is not reached for an unknown
                // Id.
                if (existingSite == null)
                {
                    // Plain text 400 naming the missing Id.
                    return BadRequest($"A site with Id {topLevelGroup.Id} does not exist.");
                }

                // Every field is overwritten from the request, so fields the caller leaves out are
                // cleared.
                existingSite.Address = topLevelGroup.Address;
                // Overwritten from the request like the other fields.
                existingSite.ContactName = topLevelGroup.ContactName;
                // The creation time comes from the caller, so an omitted value overwrites the
                // stored one.
                existingSite.DateCreatedUtc = topLevelGroup.DateCreatedUTC;
                // The server sets the modification time.
                existingSite.DateModifiedUtc = DateTime.UtcNow;
                // Overwritten from the request.
                existingSite.Email = topLevelGroup.Email;
                // Overwritten from the request.
                existingSite.Latitude = topLevelGroup.Latitude;
                // Overwritten from the request.
                existingSite.Longitude = topLevelGroup.Longitude;
                // The name is not checked for uniqueness here, unlike in CreateSiteAsync.
                existingSite.Name = topLevelGroup.Name;
                // Questions are stored as JSON text. AllSites and Index read them back with
                // JsonConvert.
                existingSite.SiteQuestions = JsonConvert.SerializeObject(topLevelGroup.Questions);
                // Set to the site's own Id, whereas create stores 0.
                existingSite.SamplePointProfileId = topLevelGroup.Id;
                // Overwritten from the request.
                existingSite.Phone = topLevelGroup.Phone;
                // IdFormat is stored in SamplePointIdTemplate.
                existingSite.SamplePointIdTemplate = topLevelGroup.IdFormat;

                // Marks the whole entity as modified.
                db.TopLevelGroups.Update(existingSite);
                // The number of affected rows becomes the response value.
                int changes = await db.SaveChangesAsync();
                
                // Log activity
                auditLogger.Log<TopLevelGroup>(user,
                    ActivityCodes.Update, // Activity type
                    null, // Message
                    ObjectTypes.TLG, // Object type
                    Guid.Empty, // Object guid
                    topLevelGroup.Clone(true),
                    existingSite.Id
                );

                // All good.
                return changes;
            }
            catch (Exception e)
            {
                // Oops!
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Delete Site API endpoint.
        /// <param name="siteId">The Id of the site to delete.</param>
        /// </summary>
        [Authorize(AuthenticationSchemes = "OpenIddict.Validation.AspNetCore")]
        [HttpDelete("{siteId}/Delete")]
        public async Task<ActionResult<int>> DeleteSiteAsync(int siteId)
        {
            // Reads the caller's claims for the audit entry.
            var claims = ControllerContext.HttpContext.User.Claims;
            // A missing "user_id" claim throws here, outside the try block.
            Guid user = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            // One timestamp is taken up front so the site, its groups and its sample points all
            // share the same deletion time.
            var dateNow = DateTime.UtcNow;
            // Failures become a 400.
            try
            {
                // Id 0 is rejected before any lookup.
                if (siteId == 0)
                {
                    // Plain text 400.
                    return BadRequest("No top level group id specified for deletion.");
                }

                // First() throws when the id is unknown, so the catch block reports a missing site
                // rather than the null check below. A site that was already deleted is found again
                // and gets a new deletion time.
                TopLevelGroups existingGroup = db.TopLevelGroups.Where(tlg => tlg.Id == siteId).First();

                // First() throws when no row matches, so this branch is not reached for an unknown
                // id.
                if (existingGroup == null)
                {
                    // Plain text 400.
                    return BadRequest($"A group with Id {siteId} does not exist.");
                }

                // This is a soft delete: the row stays in the table and only the date marks it
                // deleted.
                existingGroup.DateDeletedUtc = dateNow;
                // Marks the entity for update in the single save below.
                db.TopLevelGroups.Update(existingGroup);
                
                // Delete all the sub-groups.
                List<SecondLevelGroups> subGroups = db.SecondLevelGroups.Where(slg => slg.TopLevelGroupId == existingGroup.Id).ToList();
                // Every sub-group is stamped, including ones already deleted, which get the new
                // time.
                foreach (var slg in subGroups)
                {
                    // Each sub-group gets the same timestamp as its site.
                    slg.DateDeletedUtc = dateNow;
                    // Saved together with the site in the single save below.
                    db.SecondLevelGroups.Update(slg);

                    //Delete all the sample points from children groups.
                    List<SamplePoints> samplepoints = db.SamplePoints.Where(sp =>
                        sp.ParentSecondLevelGroupId == slg.Id && sp.ParentTopLevelGroupId == existingGroup.Id).ToList();
                    // Only sample points matching both this sub-group and this site are stamped.
                    // Sample points attached to the site with no sub-group are not touched.
                    foreach (var sp in samplepoints)
                    {
                        // Sample points record deletion in TimeDeletedUtc rather than
                        // DateDeletedUtc.
                        sp.TimeDeletedUtc = dateNow;
                        // Saved in the single save below.
                        db.SamplePoints.Update(sp);
                    }
                }

                // One save commits the site, group and sample point changes together. Its count is
                // returned.
                var changes = await db.SaveChangesAsync();
                
                // Log activity
                auditLogger.Log<int>(user,
                    ActivityCodes.Delete, // Activity type
                    null, // Message
                    ObjectTypes.TLG, // Object type
                    Guid.Empty, // Object guid
                    existingGroup.Id,
                    existingGroup.Id
                );

                // All good.
                return changes;
            }
            catch (Exception e)
            {
                // Oops!
                return BadRequest(e.Message);
            }
        }


        /// <summary>
        /// Create Group API endpoint
        /// </summary>
        /// <param name="siteId">The Id of the parent group</param>
        /// <param name="secondLevelGroup">The details of the group to create</param>
        [Authorize(AuthenticationSchemes = "OpenIddict.Validation.AspNetCore")]
        [HttpPost("{siteId}/Groups/Create")]
        public async Task<ActionResult<int>> CreateGroupAsync(int siteId, SecondLevelGroup secondLevelGroup)
        {
            // Reads the caller's claims for the audit entry.
            var claims = ControllerContext.HttpContext.User.Claims;
            // A missing "user_id" claim throws here, outside the try block.
            Guid user = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            // Failures here return 500 with the exception object, unlike the other endpoints,
            // which return a 400.
            try
            {
                // A missing body gets a ValidationProblem with a numeric ErrorCode instead of
                // plain text.
                if (secondLevelGroup == null)
                {
                    // Invalid param issue
                    var prob = new ValidationProblemDetails()
                    {
                        Type = @"https://bad-create-group",
                        Title = "Invalid parameter",
                        Detail = "No second level group specified for creation.",
                        Instance = this.Url.ToString(),
                        Status = (int)HttpStatusCode.BadRequest
                    };
                    // The ErrorCode extension lets clients tell failure kinds apart without
                    // parsing the message.
                    prob.Extensions["ErrorCode"] = (int)CreateGroupErrors.NoCreateParameterError;
                    // The validation problem is returned as the 400 response.
                    return this.ValidationProblem(prob);
                }

                // A non-zero Id is rejected so the database assigns the key.
                if (secondLevelGroup.Id != 0)
                {
                    // Plain text 400.
                    return BadRequest("The Id of the SecondLevelGroup must be 0 when creating a new one.");
                }

                // Name MUST be unique within the TLG.
                var foundSecondLevelGroups = db.SecondLevelGroups
                    .Where(slg => slg.DateDeletedUtc == null && String.Compare(slg.Name, secondLevelGroup.Name) == 0 && slg.TopLevelGroupId == siteId)
                    .Select(slg => slg.Id).Count();

                // A live group with the same name under this site blocks the create. Deleted
                // groups and groups under other sites do not count.
                if (foundSecondLevelGroups > 0)
                {
                    // Bad request message
                    ValidationProblemDetails prob = new ValidationProblemDetails()
                    {
                        Type = @"https://duplicate-create-group",
                        Title = "The Name of the specified new group already exists.",
                        Detail = $"{secondLevelGroup.Name} already exists in this TLG {siteId}",
                        Instance = this.Url?.ToString(),
                        Status = (int)HttpStatusCode.BadRequest,
                    };
                    // Duplicate names report their own ErrorCode.
                    prob.Extensions["ErrorCode"] = (int)CreateGroupErrors.DuplicateGroup;
                    // The validation problem is returned as the 400 response.
                    return this.ValidationProblem(prob);
                }

                // This query runs twice, once for the count and once for First(). Deleted parent
                // sites are not excluded.
                var parentSiteIq = db.TopLevelGroups
                    .Where(tlg => tlg.Id == siteId);

                // The duplicate-name check runs before this existence check, so an unknown site
                // yields this message only when no group name matches.
                if (parentSiteIq.Count() == 0)
                {
                    // Plain text 400.
                    return BadRequest($"The parent group {siteId} does not exist.");
                }

                // The parent is known to exist here, so First() cannot throw.
                var parentSite = parentSiteIq.First();

                // Create the index and add the entry to the gas analyser database.
                SecondLevelGroups groupRecord = new SecondLevelGroups()
                {
                    Name = secondLevelGroup.Name,
                    DateCreatedUtc = DateTime.UtcNow,
                    DateModifiedUtc = null,
                    MaximumSamplePointIdLength = parentSite.MaximumSamplePointIdLength,
                    LabelTemplate = parentSite.SamplePointIdTemplate,
                    TopLevelGroupId = siteId,
                };

                // The key is assigned on save.
                db.SecondLevelGroups.Add(groupRecord);
                // Id and audit use the key generated here.
                int changes = await db.SaveChangesAsync();

                // Add an empty samplepoint collection to check that this actually added!
                secondLevelGroup.SamplePoints = new SamplePointCollection();

                // Now update the Id
                secondLevelGroup.Id = groupRecord.Id;
                
                // Log activity
                auditLogger.Log<SecondLevelGroup>(user,
                    ActivityCodes.Create, // Activity type
                    null, // Message
                    ObjectTypes.SLG, // Object type
                    Guid.Empty, // Object guid
                    secondLevelGroup,
                    groupRecord.Id
                );

                // All good.
                return Ok(groupRecord.Id);
            }
            catch (Exception e)
            {
                // Oops!
                return StatusCode(500, e);
            }
        }

        /// <summary>
        /// Update Group API endpoint.
        /// <param name="id">The Id of the parent TLG.</param>
        /// <param name="groupId">The Id of the group to update.</param>
        /// <param name="secondLevelGroup">The more details of the site to update.</param>
        /// </summary>
        [Authorize(AuthenticationSchemes = "OpenIddict.Validation.AspNetCore")]
        [HttpPut("{id}/Groups/{groupId}/Update")]
        public async Task<ActionResult<int>> UpdateGroupAsync(int id, int groupId,
            SecondLevelGroup secondLevelGroup)
        {
            // Reads the caller's claims for the audit entry.
            var claims = ControllerContext.HttpContext.User.Claims;
            // A missing "user_id" claim throws here, outside the try block.
            Guid user = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            // Failures become a 400.
            try
            {
                // Site id 0 is rejected before any lookup.
                if (id == 0)
                {
                    // Plain text 400.
                    return BadRequest("No top level group id specified for update.");
                }

                // Group id 0 is rejected.
                if (groupId == 0)
                {
                    // Plain text 400.
                    return BadRequest("No second level group id specified for update.");
                }

                // A missing body is rejected.
                if (secondLevelGroup == null)
                {
                    // Plain text 400.
                    return BadRequest("No second level group specified for update.");
                }

                // Body Id 0 is rejected.
                if (secondLevelGroup.Id == 0)
                {
                    // Plain text 400.
                    return BadRequest("The Id of the SecondLevelGroup must not be 0 when updating");
                }

                // The group is looked up by the body's Id, not by the groupId route value, and the
                // parent id is not compared. The audit entry below is keyed by groupId, so the two
                // ids are expected to match.
                SecondLevelGroups existingGroup =
                    db.SecondLevelGroups.Where(slg => slg.Id == secondLevelGroup.Id).First();

                // First() throws when no row matches, so this branch is not reached for an unknown
                // Id.
                if (existingGroup == null)
                {
                    // Plain text 400.
                    return BadRequest($"A group with Id {secondLevelGroup.Id} does not exist.");
                }

                // The creation time is overwritten from the request.
                existingGroup.DateCreatedUtc = secondLevelGroup.DateCreatedUTC;
                // The server sets the modification time.
                existingGroup.DateModifiedUtc = DateTime.UtcNow;
                // Renames are not checked for uniqueness within the site.
                existingGroup.Name = secondLevelGroup.Name;

                // Marks the whole entity as modified.
                db.SecondLevelGroups.Update(existingGroup);
                // The number of affected rows becomes the response value.
                int changes = await db.SaveChangesAsync();
                
                // Log activity
                auditLogger.Log<SecondLevelGroup>(user,
                    ActivityCodes.Update, // Activity type
                    null, // Message
                    ObjectTypes.SLG, // Object type
                    Guid.Empty, // Object guid
                    secondLevelGroup.Clone(true),
                    groupId
                );

                // All good.
                return changes;
            }
            catch (Exception e)
            {
                // Oops!
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Delete Group API endpoint.
        /// <param name="id">The Id of the parent TLG.</param>
        /// <param name="groupId">The Id of the group to delete.</param>
        /// </summary>
        [Authorize(AuthenticationSchemes = "OpenIddict.Validation.AspNetCore")]
        [HttpDelete("{id}/Groups/{groupId}/Delete")]
        public async Task<ActionResult<int>> DeleteGroupAsync(int id, int groupId)
        {
            // Reads the caller's claims for the audit entry.
            var claims = ControllerContext.HttpContext.User.Claims;
            // A missing "user_id" claim throws here, outside the try block.
            Guid user = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            // One timestamp is shared by the group and its sample points.
            var dateNow = DateTime.UtcNow;
            // Failures become a 400.
            try
            {
                // Site id 0 is rejected, with a message that says update.
                if (id == 0)
                {
                    // Plain text 400.
                    return BadRequest("No top level group id specified for update.");
                }

                // Group id 0 is rejected.
                if (groupId == 0)
                {
                    // Plain text 400.
                    return BadRequest("No second level group id specified for update.");
                }

                // First() throws when no group has this id, so the catch block answers instead of
                // the null check. The id route value is only checked for zero and never matched
                // against the group's parent.
                SecondLevelGroups existingGroup =
                    db.SecondLevelGroups.Where(slg => slg.Id == groupId).First();

                // First() throws when no row matches, so this branch is not reached for an unknown
                // id.
                if (existingGroup == null)
                {
                    // Plain text 400.
                    return BadRequest($"A group with Id {groupId} does not exist.");
                }

                // Soft delete: the row is kept and only the date marks it deleted.
                existingGroup.DateDeletedUtc = dateNow;
                // Marks the entity for update in the single save below.
                db.SecondLevelGroups.Update(existingGroup);

                // Now delete all the child sample points
                List<SamplePoints> samplepoints = db.SamplePoints.Where(sp =>
                    sp.ParentSecondLevelGroupId == existingGroup.Id && sp.ParentTopLevelGroupId == existingGroup.TopLevelGroupId).ToList();
                // Only sample points under both this group and its parent site are stamped.
                foreach (var sp in samplepoints)
                {
                    // Sample points record deletion in TimeDeletedUtc.
                    sp.TimeDeletedUtc = dateNow;
                    // Saved in the single save below.
                    db.SamplePoints.Update(sp);
                }

                // One save commits the group and its sample points together. Its count is
                // returned.
                var changes = await db.SaveChangesAsync();
                
                // Log activity
                auditLogger.Log<SecondLevelGroups>(user,
                    ActivityCodes.Delete, // Activity type
                    null, // Message
                    ObjectTypes.SLG, // Object type
                    Guid.Empty, // Object guid
                    existingGroup,
                    groupId
                );

                // All good.
                return changes;
            }
            catch (Exception e)
            {
                // Oops!
                return BadRequest(e.Message);
            }
        }
    }
}
