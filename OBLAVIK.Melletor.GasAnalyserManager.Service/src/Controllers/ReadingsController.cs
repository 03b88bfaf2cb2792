/*
 * Receives gas-analyser readings and serves them back over HTTP, working directly on one shared EF
 * Core context. A client first registers a download session with CreateDownloadActivityAsync, then
 * posts each reading to CreateReadingAsync with that session id. CreateReadingAsync finds or
 * creates the sample point (and, when needed, a site, a temporary group and profile-based default
 * properties), saves a ReadingMaster row, and then stores its channel values, text values, answers
 * and derived channel values. Other actions move a reading to another sample point, add missing
 * derived channels afterwards, list instruments per session and query stored readings.
 * GetReadingsAsync uses the property catalogue built by GetAllReadingPropertiesAsync to label each
 * returned value.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    /// <summary>
    /// Routed as api/Readings. Every helper here reads and writes through the same db context, so a
    /// SaveChanges made by any helper also writes whatever other entities are pending at that
    /// moment.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ReadingsController : ControllerBase
    {
        /// <summary>
        /// Site ids 1 and 0 both send a newly created sample point to site 1 and group 1 in
        /// CreateReadingAsync.
        /// </summary>
        const int DefaultSiteId = 1;
        const int DefaultSiteIdZero = 0;
        const int DefaultGroupId = 1;
        /// <summary>
        /// Name given to the second-level group that EnsureSiteAndGroupAsync creates when the
        /// requested group is missing.
        /// </summary>
        private const string TempGroup = "TempGroup";
        /// <summary>
        /// Flow-device number that, when reported in an existing sample point's reading, makes
        /// CreateReadingAsync copy the reading's orifice plate value onto the sample point.
        /// </summary>
        const int QEDPLATES = 13;
        readonly OBLAVIKGasAnalyserManagerContext db;
        readonly IChannels channels;
        readonly IStringValueTypeCache stringValueTypeCache;
        IActivityLogger auditLogger;
        ISamplePointAccess spAccess;
        ITagTypes tagTypes;
        ISamplePointConfiguration spCfg;

        public ReadingsController(OBLAVIKGasAnalyserManagerContext context, IChannels ch,
            IActivityLogger auditLog, ISamplePointAccess spAccess, ITagTypes tagtype,
            IStringValueTypeCache strCache, ISamplePointConfiguration samplePointConfiguration)
        {
            this.db = context;
            stringValueTypeCache = strCache;
            channels = ch;
            this.auditLogger = auditLog;
            this.spAccess = spAccess;
            this.tagTypes = tagtype;
            this.spCfg = samplePointConfiguration;
        }

        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPut("Update/{readingId}")]
        public async Task<ActionResult<int>> UpdateReadingIDAsync(long readingId, [FromBody] int spId)
        {
            // The user_id claim must be present and hold a GUID string, or the Guid constructor
            // throws before any database work starts.
            var claims = ControllerContext.HttpContext.User.Claims;
            var userId = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            // Find looks up ReadingMaster by primary key and returns null for an unknown id, which
            // leads to NotFound.
            var rm = db.ReadingMaster.Find(readingId);
            if (rm != null)
            {
                // The current sample point is copied into OriginalSamplePointId before being
                // replaced. A second move overwrites it again, so after moving 5 to 8 and then 8
                // to 9, OriginalSamplePointId holds 8.
                rm.OriginalSamplePointId = rm.SamplePointId;
                rm.SamplePointId = spId;
                // If neither column's value actually changes, EF Core marks nothing as modified,
                // SaveChangesAsync returns 0 and the caller gets BadRequest.
                int rowNo = await db.SaveChangesAsync();

                // The audit entry is written whether or not a row changed.
                auditLogger.Log(userId, ActivityCodes.Update, null, ObjectTypes.Reading, Guid.Empty, readingId);

                if (rowNo > 0)
                {
                    return Ok();
                }
                else return BadRequest($"Reading {readingId} could not be updated.");
            }
            else return NotFound();
        }

        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPut("Update/{readingId}/CalculatedChannels")]
        public async Task<ActionResult<int>> UpdateReadingCalculatedChannels(long readingId, [FromBody] List<float> parameters)
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            var userId = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            // This is an unexecuted query, so each Any call below sends its own database query,
            // one per channel in hwList.
            var readingValuesList = db.ReadingValues.Where(x => x.ReadingId == readingId);
            if (readingValuesList != null)
            {
                // The body must hold at least three numbers, taken in the order CH4, CO2, O2. A
                // shorter list throws when it is indexed.
                CRVManager calculations = new CRVManager();
                calculations.CH4 = parameters[0];
                calculations.CO2 = parameters[1];
                calculations.O2 = parameters[2];

                var channelList = new List<CreatedChannel>();
                // Only channels that have no stored value yet for this reading are passed on for
                // calculation, so values that are already present are never recalculated or
                // duplicated.
                var hwList = channels.GetCreatedChannels(true);
                foreach (var ch in hwList)
                {
                    if (!readingValuesList.Any(x => x.ChannelId == ch.Channel))
                    {
                        channelList.Add(ch);
                    }
                }

                if (channelList.Any())
                {
                    // CRVManager turns the three gas levels into ReadingValues rows for the given
                    // reading and channels. These are inserted with a single save.
                    var created = calculations.CalculateReadings(readingId, channelList);
                    db.AddRange(created);
                    int rowNo = await db.SaveChangesAsync();

                    if (rowNo > 0)
                    {
                        return Ok();
                    }
                    else return BadRequest($"Reading {readingId} could not be updated.");
                }
                else
                {
                    // When every channel already has a value, nothing is written and only the
                    // audit entry is logged.
                    auditLogger.Log(userId, ActivityCodes.Update, null, ObjectTypes.Reading, Guid.Empty, readingId);
                    return Ok();
                }
            }
            else return NotFound();
        }

        /// <summary>
        /// Returns the instruments used in download sessions: all of them when no session id is
        /// given, or only that session's instrument.
        /// </summary>
        [HttpGet("DownloadActivity/Instruments")]
        public async Task<ActionResult<InstrumentList>> GetInstrumentForDLSession(int? session)
        {
            var list = new InstrumentList();
            // Distinct removes repeated instrument ids, so an instrument used in several sessions
            // is listed once.
            var sessionList = await db.ReadingDownloadActivity
                                        .Where(i => !session.HasValue || i.Id == session)
                                        .Select(i => i.InstrumentId)
                                        .Distinct().ToListAsync();

            if (sessionList.Any() == false)
            {
                return BadRequest("No reading downloads sessions associated with instruments found");
            }
            foreach (var ses in sessionList)
            {
                // FirstAsync throws InvalidOperationException when no instrument row has this id.
                // The loop issues one query per instrument.
                var i = await db.Instruments.Where(ins => ins.Id == ses).FirstAsync();
                    list.Add(new Instrument
                {
                    Id = i.Id,
                    FirmwareVersion = i.FirmwareVersion,
                    ModelCode = i.ModelCode,
                    ModelName = i.ModelName,
                    NextServiceDueDate = i.NextServiceDueDate,
                    SerialNumber = i.SerialNumber,
                    TimeFirstConnected = i.TimeFirstConnected,
                    TimeMostRecentConnection = i.TimeMostRecentConnection
                });
            }

            return list;
        }

        /// <summary>
        /// Registers a download session and returns its new id, which CreateReadingAsync later
        /// needs in its route.
        /// </summary>
        [HttpPost("DownloadActivity/Create")]
        public async Task<ActionResult<long>> CreateDownloadActivityAsync([FromBody] Data.ReadingDownloadActivity session)
        {
            // An instrument matches either by a positive InstrumentId or by serial number, so an
            // id of 0 falls back to matching the serial number alone.
            var instrumentIdList = await db.Instruments.Where(i => (session.InstrumentId > 0 && session.InstrumentId == i.Id)
                    || (i.SerialNumber == session.InstrumentSerialNumber))
                .Select(i => i.Id)
                .ToListAsync();

            if (instrumentIdList == null || instrumentIdList.Count() == 0)
            {
                return BadRequest("Instrument " + session.InstrumentSerialNumber + " does not exist");
            }

            // With no ordering, if the id and the serial number match different instruments, the
            // one stored is whichever the database returns first.
            var activity = new DataAccess.ReadingDownloadActivity
            {
                ComputerName = session.ComputerName,
                InstrumentId = instrumentIdList.First(),
                TimeDownloaded = session.TimeDownloadedUTC,
                UserId = session.UserId
            };

            var sessionAdded = db.ReadingDownloadActivity.Add(activity);
            var rowNo = await db.SaveChangesAsync();

            // EF Core fills the identity key during SaveChangesAsync, so activity.Id is the new
            // row's id here.
            return activity.Id;
        }

        /// <summary>
        /// Action for adding readings in the Gas Analyser Manager GUI
        /// </summary>
        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPost("DownloadActivity/{sessionId}/CreateReading/{profileId}")]
        public async Task<ActionResult<long>> CreateReadingAsync(long sessionId, [FromBody] Reading set, int profileId = 0)
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            var userId = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            DataAccess.SamplePoints sp = null;
            bool isNewSamplePoint = false;

            List<DataAccess.SamplePoints> spInDb;
            // A SamplePointId of 0 means the sample point is looked up by label, site and
            // second-level group only. A non-zero id must also agree with all three. Deleted
            // sample points never match.
            if (set.SamplePointId == 0)
            {
                spInDb = await db.SamplePoints
                .Where(spq => spq.Label == set.SamplePointLabel && spq.ParentTopLevelGroupId == set.SiteId && spq.ParentSecondLevelGroupId == set.ParentSLGId && spq.TimeDeletedUtc == null).ToListAsync();
            }
            else
            {
                spInDb = await db.SamplePoints
                .Where(spq => spq.Id == set.SamplePointId && spq.Label == set.SamplePointLabel && spq.ParentTopLevelGroupId == set.SiteId && spq.ParentSecondLevelGroupId == set.ParentSLGId && spq.TimeDeletedUtc == null).ToListAsync();
            }

            // A match replaces the request's SamplePointId with the stored id, so the rest of the
            // method always works with a database id.
            if (spInDb.Count() > 0)
            {
                sp = spInDb.First();
                set.SamplePointId = sp.Id;
            }
            else
                isNewSamplePoint = true;

            if (isNewSamplePoint)
            {
                int siteId;
                int groupId;

                // A site or group id of -1 skips the site and group checks entirely, and
                // CreateSamplePoint then also skips default properties.
                if (set.SiteId == -1 || set.ParentSLGId == -1)
                {
                    sp = await CreateSamplePoint(set, profileId, set.SiteId, set.ParentSLGId);
                }
                else
                {
                    (int newSiteId, int newGroupId) = await EnsureSiteAndGroupAsync(set);
                    siteId = newSiteId;
                    groupId = newGroupId;

                    // Site 0 or 1 forces group 1 as well. For example, site 1 with a missing group
                    // 7 gets a TempGroup created under site 1 by EnsureSiteAndGroupAsync, yet the
                    // sample point is still placed in group 1.
                    if (siteId == DefaultSiteId || siteId == DefaultSiteIdZero)
                    {
                        siteId = DefaultSiteId;
                        groupId = DefaultGroupId;
                    }

                    sp = await CreateSamplePoint(set, profileId, siteId, groupId);
                }

                // The reading takes its SiteId from the new sample point, so ReadingMaster.SiteId
                // below matches where the point was actually created.
                set.SamplePointId = sp.Id;
                set.SiteId = sp.ParentTopLevelGroupId;
            }

            // The duplicate check and the orifice update run only for existing sample points,
            // since a newly created one cannot yet hold readings or properties to update.
            if (!isNewSamplePoint)
            {
                // Duplicates are found by the same sample point and an exactly equal timestamp. A
                // reading one tick apart counts as new.
                var rm = await FindReadingAsync(sp.Id, set.TimeStamp);

                if (rm != null)
                {
                    return BadRequest(string.Format("The reading already exists: {0},{1}", set.SamplePointLabel, set.TimeStamp));
                }

                // If a flow element is set the orifice for the sample point to this value
                var flowDeviceProperty = set.Values.Where(x => x.Property.PropertyType == ReadingPropertyTypes.FlowDevice).FirstOrDefault();
                // Every value must carry a Property, and the flow device value must be a
                // ChannelValue, or the cast throws InvalidCastException. The orifice value is
                // saved at once through UpdateSPOrificePanel, before the reading itself.
                if (flowDeviceProperty != null && ((ChannelValue)flowDeviceProperty.Value).Number == QEDPLATES)
                {
                    var orificeDiameter = set.Values.Where(x => x.Property.PropertyType == ReadingPropertyTypes.OrificePlate).FirstOrDefault();
                    if (orificeDiameter != null)
                    {
                        await UpdateSPOrificePanel(set.SamplePointId, ((ChannelValue)orificeDiameter.Value).Number);
                    }
                }
            }

            // The ReadingMaster is saved on its own first so that its generated Id exists for the
            // value, string and derived rows added afterwards.
            var rmNew = new DataAccess.ReadingMaster
            {
                DownloadSessionId = sessionId,
                TimeStamp = set.TimeStamp,
                SamplePointId = set.SamplePointId,
                SiteId = set.SiteId,
            };

            db.ReadingMaster.Add(rmNew);
            // First runs its query right away and throws if no download activity has sessionId,
            // before the new ReadingMaster is written.
            var sessionToUpdate = db.ReadingDownloadActivity.First(x => x.Id == sessionId);

            var rowNo = await db.SaveChangesAsync();
            // Exactly one affected row, the new ReadingMaster, is expected. Any other count
            // returns BadRequest.
            if (rowNo == 1)
            {
                var channelList = new List<CreatedChannel>();

                // A reading posted without session details gets the session's instrument id and
                // serial number from the stored activity. A missing InstrumentId becomes 0.
                if (set.DownloadSession == null)
                {
                    var session = db.ReadingDownloadActivity.Include(x => x.Instrument).First(x => x.Id == sessionId);
                    set.DownloadSession = new Data.ReadingDownloadActivity()
                    {
                        InstrumentId = session.InstrumentId ?? default(int),
                        InstrumentSerialNumber = session.Instrument.SerialNumber,
                    };
                }

                // The instrument must exist, because its ModelCode picks the hardware platform.
                // Model codes 54–58 and 65–67 select the two named platforms, and any other code
                // falls to the default. The same choice filters the channel list used for derived
                // values.
                var instrument = db.Instruments.Find(set.DownloadSession.InstrumentId);
                HardwarePlatform hwPlatform;
                switch (instrument.ModelCode)
                {
                    case 54:
                    case 55:
                    case 56:
                    case 57:
                    case 58:
                        hwPlatform = HardwarePlatform.Inca;
                        channelList = channels.GetCreatedChannels(true).Where(x => x.Inca).ToList();
                        break;
                    case 65:
                    case 66:
                    case 67:
                        hwPlatform = HardwarePlatform.G5000;
                        channelList = channels.GetCreatedChannels(true).Where(x => x.G5K).ToList();
                        break;
                    default:
                        hwPlatform = HardwarePlatform.Melletor;
                        channelList = channels.GetCreatedChannels(true).Where(x => x.Melletor).ToList();
                        break;
                }

                // CH4, CO2 and O2 are filled in from channels 1, 2 and 3 as the values are read,
                // then used once all values have been processed.
                CRVManager calculations = new CRVManager();

                // Add reading values
                foreach (var v in set.Values)
                {
                    // Values with no Value are dropped without storing anything.
                    if (v.Value != null)
                    {
                        if (v.Property.PropertyType == Data.ReadingPropertyTypes.Channel)
                        {
                            Data.Channel channel = null;
                            Data.UnitConversion uoMConverter = null;
                            ChannelValue cv = v.Value as ChannelValue;
                            float? mlaValue = null;

                            // A property without a Name is matched to a channel by ChannelId,
                            // where a null id becomes 0. A property with a Name is matched by that
                            // name. Both branches follow the same two-step lookup.
                            if (string.IsNullOrEmpty(v.Property.Name))
                            {
                                // A hit on this first lookup (last argument true) stores the
                                // number unchanged. Only a hit on the second lookup needs a unit
                                // converter from the property's UoM to the channel's UoM.
                                channel = channels.GetChannel(hwPlatform, v.Property.ChannelId.GetValueOrDefault(), (short)v.Property.UoMId, true);
                                if (channel == null)
                                {
                                    channel = channels.GetChannel(hwPlatform, v.Property.ChannelId.GetValueOrDefault(), (short)v.Property.UoMId, false);
                                    if (channel != null)
                                    {
                                        uoMConverter = OBLAVIK.Melletor.MeasurementConversion.UoMConverter.FindConverter(v.Property.UoMId, (int)channel.UoM);
                                        if (uoMConverter != null)
                                        {
                                            mlaValue = (float)uoMConverter.Convert(cv.Number);
                                        }
                                        else
                                        {
                                            // Clearing the channel when no converter exists makes
                                            // the value be skipped below, rather than stored in
                                            // the wrong unit.
                                            channel = null;
                                        }
                                    }
                                }
                                else
                                {
                                    mlaValue = (float)cv.Number;
                                }
                            }
                            else
                            {
                                channel = channels.GetChannel(hwPlatform, v.Property.Name, (short)v.Property.UoMId, true);
                                if (channel == null)
                                {
                                    channel = channels.GetChannel(hwPlatform, v.Property.Name, (short)v.Property.UoMId, false);
                                    if (channel != null)
                                    {
                                        uoMConverter = OBLAVIK.Melletor.MeasurementConversion.UoMConverter.FindConverter(v.Property.UoMId, (int)channel.UoM);
                                        if (uoMConverter != null)
                                        {
                                            mlaValue = (float)uoMConverter.Convert(cv.Number);
                                        }
                                        else
                                        {
                                            channel = null;
                                        }
                                    }
                                }
                                else
                                {
                                    mlaValue = (float)cv.Number;
                                }
                            }

                            // Whenever channel is non-null, mlaValue has been set on the same
                            // path, so mlaValue.Value below cannot throw.
                            if (channel != null)
                            {
                                // ValueType 0 is stored for every measured value, and the
                                // reading's status is kept as a byte.
                                var rv = new DataAccess.ReadingValues { ReadingId = rmNew.Id, Value = mlaValue, ValueStatus = (byte)cv.Status, ChannelId = channel.Id, ValueType = 0 };

                                // Channel ids 1, 2 and 3 supply CH4, CO2 and O2 to the
                                // calculation, in the same order as the list posted to
                                // UpdateReadingCalculatedChannels.
                                switch (channel.Id)
                                {
                                    case 1:
                                        {
                                            calculations.CH4 = mlaValue.Value;
                                            break;
                                        }
                                    case 2:
                                        {
                                            calculations.CO2 = mlaValue.Value;
                                            break;
                                        }
                                    case 3:
                                        {
                                            calculations.O2 = mlaValue.Value;
                                            break;
                                        }
                                }
                                db.ReadingValues.Add(rv);
                            }
                        }
                        else
                        {
                            // GetStringId may call SaveChanges, which also writes every
                            // ReadingValues and ReadingStrings entity queued earlier in this loop.
                            int rvtId = GetStringId(v.Property);
                            var rs = new DataAccess.ReadingStrings { ReadingId = rmNew.Id, ReadingValueTypeId = rvtId, Text = ((v.Value).GetType() == typeof(string)) ? v.Value as string : v.Value.ToString() };
                            // A list of strings is stored as one text with a line break after
                            // every item. For example, ["a","b"] becomes a, line break, b, line
                            // break.
                            if ((v.Value).GetType() == typeof(List<string>))
                            {
                                StringBuilder sb = new StringBuilder();
                                foreach (var str in (List<string>)v.Value)
                                {
                                    sb.AppendLine(str);
                                }
                                rs.Text = sb.ToString();
                            }
                            db.ReadingStrings.Add(rs);
                        }
                    }
                }

                // Derived values are calculated for every channel on the instrument's platform,
                // without checking for values already stored as UpdateReadingCalculatedChannels
                // does.
                var created = calculations.CalculateReadings(rmNew.Id, channelList);
                db.ReadingValues.AddRange(created);

                // Add Answers
                if (set.Answers != null && set.Answers.Count > 0)
                {
                    foreach (var answer in set.Answers)
                    {
                        // Each answer is stored as a string row keyed by the value type for its
                        // question prompt, taken from the shared cache or created there.
                        var prompt = stringValueTypeCache.GetOrCreate(answer.Question.Prompt);
                        StringBuilder sb = new StringBuilder();
                        bool first = true;
                        // Answer lines are joined with a line break only between them, so
                        // ["a","b"] becomes a, line break, b, with no trailing break, unlike the
                        // list handling above.
                        foreach (var line in answer.Text)
                        {
                            if (!first) sb.AppendLine();
                            sb.Append(line);
                            first = false;
                        }
                        var rs = new DataAccess.ReadingStrings { ReadingId = rmNew.Id, ReadingValueTypeId = prompt.Id, Text = sb.ToString() };
                        db.ReadingStrings.Add(rs);
                    }
                }

                // Values, strings, answers and derived values are written in this second save. If
                // it throws, the ReadingMaster saved earlier stays without them.
                rowNo = await db.SaveChangesAsync();

                // The audit entry and the returned id both refer to the new ReadingMaster.
                auditLogger.Log(userId, ActivityCodes.Update, null, ObjectTypes.Reading, Guid.Empty, rmNew.Id);

                return Ok(rmNew.Id);
            }
            else return BadRequest($"Could not save new ReadingMaster");
        }

        /// <summary>
        /// Create a sample point
        /// </summary>
        private async Task<SamplePoints> CreateSamplePoint(Reading set, int profileId, int siteId, int groupId)
        {
            // New sample points are always marked as created manually through the UI, whatever
            // path led here.
            SamplePoints sp = await spAccess.CreateSamplePointAsync(new Data.SamplePoint { ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = groupId, Label = set.SamplePointLabel, CreationMethod = (byte)OBLAVIK.Melletor.GasAnalyserManager.Data.SamplePoint.CreationMethodEnum.ManualUiCreation });

            // Default properties are added only when a profile id is given and neither id is -1.
            // The count returned by that call is not used here.
            if (profileId != default(int) && siteId != -1 && groupId != -1)
                await CreateSamplePointDefaultProperties(sp, profileId, set);

            return sp;
        }

        /// <summary>
        /// Returns the site and group ids to use. A missing site is created together with a
        /// TempGroup, and a missing group under an existing site is replaced by a new TempGroup.
        /// When both exist, the ids come back unchanged.
        /// </summary>
        private async Task<(int siteId, int groupId)> EnsureSiteAndGroupAsync(Reading set)
        {
            var siteId = set.SiteId;
            var groupId = set.ParentSLGId;

            // Only rows without a deletion date count as existing.
            bool siteExists = await db.TopLevelGroups
                .AnyAsync(spq => spq.Id == siteId && !spq.DateDeletedUtc.HasValue);

            // The group check matches any non-deleted second-level group with this id, whichever
            // site it belongs to.
            bool groupExists = await db.SecondLevelGroups
                .AnyAsync(spq => spq.Id == groupId && !spq.DateDeletedUtc.HasValue);

            if (!siteExists)
            {
                bool isExistSiteName = await db.TopLevelGroups
                    .AnyAsync(spq => spq.Name == set.SiteLabel && !spq.DateDeletedUtc.HasValue);

                // The site is named from the reading's SiteLabel, with a number appended if that
                // name is already in use.
                var siteName = await GetSiteName(set.SiteLabel, isExistSiteName);

                var newRecord = new TopLevelGroups
                {
                    Name = siteName,
                    SiteQuestions = "[]",
                    Address = string.Empty,
                    Email = string.Empty,
                    ContactName = string.Empty,
                    Latitude = 0,
                    Longitude = 0,
                    DateCreatedUtc = DateTime.UtcNow,
                    Phone = string.Empty,
                    SecondLevelGroups = new List<SecondLevelGroups>()
                };

                // Setting the navigation property and adding the group to the site's collection
                // lets the single save below insert both rows and link their keys.
                var group = new SecondLevelGroups
                {
                    Name = TempGroup,
                    DateCreatedUtc = DateTime.UtcNow,
                    TopLevelGroup = newRecord
                };

                newRecord.SecondLevelGroups.Add(group);

                db.TopLevelGroups.Add(newRecord);
                // After this save EF Core has filled both generated ids, which replace the
                // requested ones.
                await db.SaveChangesAsync();

                siteId = newRecord.Id;
                groupId = group.Id;
            }
            else if (!groupExists)
            {
                // The site is fetched again by id. If it is somehow not found, the requested group
                // id is returned unchanged.
                var topLevelGroup = await db.TopLevelGroups
                    .FirstOrDefaultAsync(spq => spq.Id == siteId && !spq.DateDeletedUtc.HasValue);

                if (topLevelGroup != null)
                {
                    var group = new SecondLevelGroups
                    {
                        Name = TempGroup,
                        DateCreatedUtc = DateTime.UtcNow,
                        TopLevelGroupId = topLevelGroup.Id
                    };

                    db.SecondLevelGroups.Add(group);
                    await db.SaveChangesAsync();

                    groupId = group.Id;
                }
            }

            return (siteId, groupId);
        }

        /// <summary>
        /// Returns the name unchanged when it is free. Otherwise it tries "name 1", "name 2" and so
        /// on, and returns the first that no non-deleted site uses. For example, with "North" and
        /// "North 1" taken, the result is "North 2". Each attempt costs one query.
        /// </summary>
        private async Task<string> GetSiteName(string name, bool isExistSiteName)
        {
            string newName;

            if (!isExistSiteName)
            {
                return name;
            }

            int suffix = 1;

            do
            {
                newName = $"{name} {suffix}";

                var isExist = await db.TopLevelGroups
                    .AnyAsync(spq => spq.Name == newName && !spq.DateDeletedUtc.HasValue);

                if (!isExist)
                {
                    return newName;
                }

                suffix++;
            } while (true);
        }
        /// <summary>
        /// Copies the stored profile's header fields into a DTO with an empty property list, which
        /// CreateSamplePointProperty then fills.
        /// </summary>
        private SamplePointProfile CreateSamplePointProfile(SamplePointProfileMaster dbProfile)
        {
            return new SamplePointProfile
            {
                Description = dbProfile.Description,
                Id = dbProfile.Id,
                TimeCreatedUTC = dbProfile.DateCreatedUtc,
                TimeModifiedUTC = dbProfile.DateModifiedUtc,
                PropertyList = new List<SamplePointProperty>()
            };
        }

        /// <summary>
        /// Adds one entry per detail row of the profile to profile.PropertyList and returns that
        /// same list, so the profile object passed in is changed as well.
        /// </summary>
        private async Task<List<SamplePointProperty>> CreateSamplePointProperty(int profileId,
            SamplePointProfile profile)
        {
            var samplePointProfileDetails = await db.SamplePointProfileDetail
                           .Where(detail => detail.SamplePointProfileId == profileId).ToListAsync();

            foreach (var detail in samplePointProfileDetails)
            {
                // Description, type, unit, limits and display settings come from the configured
                // property type, while Id is the detail's property id.
                SamplePointProperty spproperty = spCfg.GetSamplePointPropertyType(detail.SamplePointPropertyId);

                SamplePointProperty property = new SamplePointProperty
                {
                    Id = detail.SamplePointPropertyId,
                    Description = spproperty.Description,
                    TypeId = spproperty.TypeId,
                    UomId = spproperty.UomId,
                    Name = spproperty.Name,
                    Max = spproperty.Max,
                    Minimum = spproperty.Minimum,
                    Data = spproperty.Data,
                    Required = spproperty.Required,
                    MaxWidth = spproperty.MaxWidth,
                    Tooltip = spproperty.Tooltip
                };
                profile.PropertyList.Add(property);
            }
            return profile.PropertyList;
        }

        /// <summary>
        /// Create default properties for a new sample point
        /// </summary>
        private async Task<int> CreateSamplePointDefaultProperties(DataAccess.SamplePoints sp, int profileId, Reading set)
        {
            //create the sample point with default properties from the profile

            try
            {
                // Loads the profiles whose Id equals profileId. For each one it builds a value per
                // profile property from the reading, converts it by data type and queues it for
                // the sample point.
                var samplePointProfiles = await db.SamplePointProfileMaster
                                .Where(profile => profile.Id == profileId).ToListAsync();
                foreach (var p in samplePointProfiles)
                {
                    //list of sp properties to be associated with sample point
                    SamplePointProfile profileLite = CreateSamplePointProfile(p);

                    List<SamplePointProperty> spProperties = await CreateSamplePointProperty(p.Id, profileLite);
                    List<SamplePointPropertyValue> propertyValues = new List<SamplePointPropertyValue>();

                    foreach (var prop in spProperties)
                    {
                        propertyValues.Add(CreatePropertyValue(prop.Id, set));
                    }

                    List<SamplePointPropertyValues> newSpProperties = new List<SamplePointPropertyValues>();

                    foreach (var property in propertyValues)
                    {
                        var samplePointProperty = new SamplePointPropertyValues
                        {
                            SamplePointId = sp.Id,
                            SamplePointPropertyTypeId = property.PropertyTypeId
                        };

                        // The data type chosen in CreatePropertyValue decides which column
                        // receives the value. A property with a null Value still gets a row, with
                        // every value column left unset.
                        DataType dataValue = (DataType)property.PropertyDataTypeId;

                        if (property.Value != null)
                        {
                            //get the value and string from the propertyValue
                            switch (dataValue)
                            {
                                case DataType.Int32:
                                    {
                                        samplePointProperty.IntValue = Convert.ToInt32(property.Value);
                                        break;
                                    }
                                case DataType.Float:
                                    {
                                        var value = Convert.ToDouble(property.Value);
                                        samplePointProperty.NumberValue = value;
                                        break;
                                    }
                                case DataType.Flag:
                                    {
                                        // Flags are stored as 1 or 0 in IntValue.
                                        samplePointProperty.IntValue = Convert.ToBoolean(property.Value) ? 1 : 0;
                                        break;
                                    }
                                case DataType.Text:
                                    {
                                        samplePointProperty.StringValue = Convert.ToString(property.Value);
                                        break;
                                    }
                                // Flow device types and options are stored as integer ids, the
                                // same way as Int32.
                                case DataType.FlowDeviceType:
                                case DataType.Option:
                                    {
                                        samplePointProperty.IntValue = Convert.ToInt32(property.Value);
                                        break;
                                    }
                                default:
                                    {
                                        samplePointProperty.StringValue = Convert.ToString(property.Value);
                                        break;
                                    }
                            }

                        }
                        // Conversion errors, such as text that is not a number for an Int32
                        // property, throw and are caught below.
                        newSpProperties.Add(samplePointProperty);
                    }

                    //save the values
                    db.SamplePointPropertyValues.AddRange(newSpProperties);
                }
            }
            catch (Exception)
            {
                // On an exception nothing is saved here and 0 is returned. Entities already passed
                // to AddRange stay tracked by the shared context.
                return 0;
            }
            var returnValue = await db.SaveChangesAsync();
            return returnValue;
        }

        /// <summary>
        /// Maps a profile property id to the matching field of the posted reading, along with the
        /// data type the caller uses to pick a storage column. Unknown ids get only PropertyTypeId,
        /// so their Value is null and no value column is filled.
        /// </summary>
        private SamplePointPropertyValue CreatePropertyValue(int propertyId, Reading set)
        {
            switch (propertyId)
            {
                // Questions start out as an empty JSON array.
                case SamplePointProperty.Questions:
                    return new SamplePointPropertyValue
                    {
                        PropertyDataTypeId = (int)DataType.Questions,
                        PropertyTypeId = SamplePointProperty.Questions,
                        Value = "[]"
                    };

                // The extra-percentages list also starts as an empty JSON array, with data type id
                // 5 set numerically rather than through DataType.
                case (int)SamplePointPropertyIds.ListOfExtPercentages:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyDataTypeId = 5,
                            PropertyTypeId = (int)SamplePointPropertyIds.ListOfExtPercentages,
                            Value = "[]"
                        };
                    }
                case (int)SamplePointPropertyIds.Description:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyTypeId = propertyId,
                            Value = set.Description,
                            PropertyDataTypeId = (int)DataType.Text
                        };
                    }
                case (int)SamplePointPropertyIds.Longitude:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyTypeId = propertyId,
                            Value = set.Longitude,
                            PropertyDataTypeId = (int)DataType.Float
                        };
                    }
                case (int)SamplePointPropertyIds.Lattitude:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyTypeId = propertyId,
                            Value = set.Latitude,
                            PropertyDataTypeId = (int)DataType.Float
                        };
                    }
                case (int)SamplePointPropertyIds.RequireH2S:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyTypeId = propertyId,
                            Value = set.RequireH2S,
                            PropertyDataTypeId = (int)DataType.Flag
                        };
                    }
                case (int)SamplePointPropertyIds.FlowDevice:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyTypeId = propertyId,
                            Value = set.FlowDeviceTypeID,
                            PropertyDataTypeId = (int)DataType.FlowDeviceType
                        };
                    }
                case (int)SamplePointPropertyIds.SampleType:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyTypeId = propertyId,
                            Value = set.SamplePointTypeID,
                            PropertyDataTypeId = (int)DataType.Int32
                        };
                    }
                case (int)SamplePointPropertyIds.OrificePlateDiameter:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyTypeId = propertyId,
                            Value = set.OrificeDiameter,
                            PropertyDataTypeId = (int)DataType.Float
                        };
                    }
                case (int)SamplePointPropertyIds.PipeDiameter:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyTypeId = propertyId,
                            Value = set.PipeDiameter,
                            PropertyDataTypeId = (int)DataType.Float
                        };
                    }
                case (int)SamplePointPropertyIds.PumpRunTime:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyTypeId = propertyId,
                            Value = set.PumpRuntime,
                            PropertyDataTypeId = (int)DataType.Int32
                        };
                    }
                case (int)SamplePointPropertyIds.RequireSystemPressure:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyTypeId = propertyId,
                            Value = set.RequireSystemPressure,
                            PropertyDataTypeId = (int)DataType.Flag
                        };
                    }
                default:
                    {
                        return new SamplePointPropertyValue
                        {
                            PropertyTypeId = propertyId
                        };
                    }
            }
        }

        /// <summary>
        /// Changes only the first existing orifice-diameter row of the sample point and saves at
        /// once. A sample point without that row is left unchanged, and no row is created.
        /// </summary>
        private async Task UpdateSPOrificePanel(int id, double diameter)
        {
            var sppv = await db.SamplePointPropertyValues
                                        .Where(spv => spv.SamplePointId == id && spv.SamplePointPropertyTypeId == (int)SamplePointPropertyIds.OrificePlateDiameter)
                                        .ToListAsync();
            if (sppv.Any())
            {
                var first = sppv.First();
                first.NumberValue = diameter;
                var rowNo = await db.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Returns the first reading for the sample point with exactly this timestamp, or null.
        /// CreateReadingAsync uses it to reject duplicates.
        /// </summary>
        private async Task<DataAccess.ReadingMaster> FindReadingAsync(int samplePointId, DateTime timeStamp)
        {
            var readingMasters = await db.ReadingMaster
                .Where(rdgm => rdgm.SamplePointId == samplePointId && rdgm.TimeStamp == timeStamp)
                .ToListAsync();

            if (readingMasters.Count > 0)
            {
                return readingMasters.First();
            }
            return null;
        }

        /// <summary>
        /// Returns the id of the string value type whose name matches the property name, creating
        /// the type when none exists.
        /// </summary>
        private int GetStringId(OBLAVIK.Melletor.GasAnalyserManager.Data.ReadingProperty stringProperty)
        {
            try
            {
                var rvtList = db.ReadingStringValueTypes
                    .Where(rdgstring => rdgstring.Name == stringProperty.Name)
                    .Select(rdgstring => rdgstring.Id);
                // First throws InvalidOperationException on an empty result, which is what leads
                // into the creation branch.
                return rvtList
                    .First();
            }
            catch (InvalidOperationException)
            {
                // The new type's Type takes the property's type, which
                // GetAllReadingPropertiesAsync later maps back to a ReadingPropertyTypes value.
                var stringValue = new ReadingStringValueTypes() { Name = stringProperty.Name, Type = (byte)stringProperty.PropertyType };
                db.ReadingStringValueTypes.Add(stringValue);
                // This synchronous save also writes every other entity pending in the context. It
                // returns the new id, or -1 if nothing was saved.
                var rowNo = db.SaveChanges();

                if (rowNo > 0)
                {
                    return stringValue.Id;
                }
                else return -1;
            }
        }

        /// <summary>
        /// Builds a tag activity with the ids of the readings linked to it and its tags. Each tag's
        /// value comes from the column that matches its tag type.
        /// </summary>
        public async Task<ReadingTagActivity> GetTagActivity(int id)
        {
            // The id must exist, because dbEntry is used without a null check.
            var dbEntry = db.TagActivities.Where(x => x.Id == id).FirstOrDefault();

            ReadingTagActivity activity = new ReadingTagActivity()
            {
                Id = dbEntry.Id,
                InstrumentId = dbEntry.InstrumentId,
                SiteId = dbEntry.SiteId,
                TimeStamp = dbEntry.TimeStamp,
                TaggedReadingsIds = new List<long>(),
                Tags = new List<ReadingTag>()
            };

            // Readings link to the activity through their TagActivity column. When none are
            // linked, TaggedReadingsIds stays an empty list rather than null.
            var dbReadings = await db.ReadingMaster.Where(x => x.TagActivity == id).ToListAsync();
            if (dbReadings.Any())
            {
                activity.TaggedReadingsIds = dbReadings.Select(x => x.Id).ToList();
            }

            var dbTags = await db.Tags.Where(x => x.TagActivity == id).ToListAsync();
            foreach (var dbTag in dbTags)
            {
                var tag = new ReadingTag
                {
                    Id = dbTag.Id,
                    TagActivity = dbTag.TagActivity,
                    TagType = tagTypes.GetTagType(dbTag.TagDataType)
                };

                switch (tag.TagType.Type)
                {
                    case ReadingTagDataType.Float:
                        tag.Value = dbTag.NumberValue;
                        break;
                    case ReadingTagDataType.Int:
                        tag.Value = dbTag.IntValue;
                        break;
                    case ReadingTagDataType.Option:
                        // An option tag stores the option's id in IntValue. The displayed value is
                        // that option's Value from the tag type's data, so the id must be present
                        // in that data.
                        tag.Value = tag.TagType.Data.Where(x => x.Id == dbTag.IntValue).FirstOrDefault().Value;
                        break;
                    case ReadingTagDataType.Text:
                        tag.Value = dbTag.StringValue;
                        break;
                }
                activity.Tags.Add(tag);
            }
            return activity;
        }

        /// <summary>
        /// Builds the full property catalogue. It lists channels first (with ChannelId set), then
        /// string value types, then tag types, which have no ChannelId.
        /// </summary>
        [HttpGet("Properties")]
        public async Task<ActionResult<List<ReadingProperty>>> GetAllReadingPropertiesAsync()
        {
            var list = new List<ReadingProperty>();
            foreach (var c in channels.GetAllChannels())
            {
                list.Add(new ReadingProperty
                {
                    ChannelId = c.Id,
                    Name = c.Name,
                    PropertyType = ReadingPropertyTypes.Channel,
                    UoMId = (int)c.UoM,
                    UoMName = c.UoMName
                });
            }

            // String types keep their database Id, and GetReadingsAsync matches stored strings
            // against that Id.
            var stringProps = await db.ReadingStringValueTypes.Select(rp => rp).ToListAsync();
            foreach (var s in stringProps)
            {
                list.Add(new ReadingProperty
                {
                    Id = s.Id,
                    Name = s.Name,
                    PropertyType = (ReadingPropertyTypes)s.Type
                });
            }

            // Int and Float tags are listed with the Channel property type, and Option and Text
            // tags with the Text type. Any other tag type keeps the default PropertyType.
            var tagProps = tagTypes.GetAllTagTypes().Select(t => t).ToList();
            foreach (ReadingTagType t in tagProps)
            {
                ReadingProperty prop = new ReadingProperty { Id = t.Id, Name = t.Name };
                // Because string types come before tag types, a string type wins over a tag type
                // with the same Id in GetReadingsAsync's FirstOrDefault lookup.
                switch (t.Type)
                {
                    case ReadingTagDataType.Int:
                    case ReadingTagDataType.Float:
                        prop.PropertyType = ReadingPropertyTypes.Channel;
                        break;
                    case ReadingTagDataType.Option:
                    case ReadingTagDataType.Text:
                        prop.PropertyType = ReadingPropertyTypes.Text;
                        break;
                }

                list.Add(prop);
            }

            return list;
        }

        /// <summary>
        /// The stored readings that match the query, with their channel values and strings (answers among them)
        /// </summary>
        [HttpPost("Query")]
        public async Task<ActionResult<ReadingSet>> GetReadingsAsync([FromBody] ReadingsQuery query)
        {
            // Null filter lists are treated as empty, and an empty list means no filter on that
            // field.
            var spIds = query.SPIdFilters ?? new List<int>();
            var channelIds = query.ChannelFilters ?? new List<int>();
            // The catalogue is built once per query. Reading the Value of the ActionResult works
            // because the action returns the list itself.
            var properties = (await GetAllReadingPropertiesAsync()).Value;
            // Every filter is optional. FromTime is inclusive and ToTime exclusive, so consecutive
            // windows do not overlap. Results are ordered by timestamp, and AsSplitQuery loads
            // each included collection with a separate SQL query.
            var rms = await db.ReadingMaster
                .Include(r => r.SamplePoint).Include(r => r.Site).Include(r => r.ReadingValues)
                .Include(r => r.ReadingStrings)
                .Include(r => r.DownloadSession).ThenInclude(d => d.Instrument)
                .Include(r => r.DownloadSession).ThenInclude(d => d.User)
                .Where(r => (!query.Downloadid.HasValue || r.DownloadSessionId == query.Downloadid)
                    && (!query.User.HasValue || r.DownloadSession.UserId == query.User)
                    && (!query.FromTime.HasValue || r.TimeStamp >= query.FromTime)
                    && (!query.ToTime.HasValue || r.TimeStamp < query.ToTime)
                    && (!query.instrument.HasValue || r.DownloadSession.InstrumentId == query.instrument)
                    && (spIds.Count == 0 || spIds.Contains(r.SamplePointId)))
                .OrderBy(r => r.TimeStamp).AsSplitQuery().ToListAsync();

            // Readings without a session, sample point or site still come back, with 0, null or
            // Guid.Empty in the missing fields.
            var set = new ReadingSet { Readings = new List<Reading>() };
            foreach (var rm in rms)
            {
                var session = rm.DownloadSession;
                var reading = new Reading
                {
                    Id = rm.Id,
                    TimeStamp = rm.TimeStamp,
                    SamplePointId = rm.SamplePointId,
                    SamplePointLabel = rm.SamplePoint?.Label,
                    ParentSLGId = rm.SamplePoint?.ParentSecondLevelGroupId ?? 0,
                    SiteId = rm.SiteId ?? 0,
                    SiteLabel = rm.Site?.Name,
                    DownloadSession = session == null ? null : new Data.ReadingDownloadActivity
                    {
                        Id = session.Id,
                        TimeDownloadedUTC = session.TimeDownloaded ?? default,
                        ComputerName = session.ComputerName,
                        UserId = session.UserId ?? Guid.Empty,
                        UserName = session.User?.LoginName,
                        InstrumentId = session.InstrumentId ?? 0,
                        InstrumentSerialNumber = session.Instrument?.SerialNumber
                    },
                    Values = new List<ReadingValue>()
                };
                // The channel filter is applied in memory and only to channel values. A null
                // ChannelId counts as 0.
                foreach (var rv in rm.ReadingValues.Where(v => channelIds.Count == 0 || channelIds.Contains(v.ChannelId ?? 0)))
                {
                    reading.Values.Add(new ReadingValue
                    {
                        Id = rv.Id,
                        ReadingId = rm.Id,
                        ChannelId = rv.ChannelId,
                        DeviceChannelId = rv.DeviceChannelId,
                        ValueType = (ChannelReadingTypes)(rv.ValueType ?? 0),
                        Value = new ChannelValue { Number = rv.Value ?? 0, Status = (ReadingStatus)(rv.ValueStatus ?? 0) },
                        Property = properties.FirstOrDefault(p => p.ChannelId.HasValue && p.ChannelId == rv.ChannelId)
                    });
                }
                // Every stored string, answers included, is returned whatever the channel filter.
                // Its Id is the string row's id, and its property is the catalogue entry without a
                // ChannelId whose Id matches the value type.
                foreach (var rs in rm.ReadingStrings)
                {
                    reading.Values.Add(new ReadingValue
                    {
                        Id = rs.StringId,
                        ReadingId = rm.Id,
                        Value = rs.Text,
                        Property = properties.FirstOrDefault(p => !p.ChannelId.HasValue && p.Id == rs.ReadingValueTypeId)
                    });
                }
                set.Readings.Add(reading);
            }
            // Properties come from the same catalogue instances, so Distinct removes repeats.
            // Values that found no catalogue entry are left out of PropertyList.
            set.PropertyList = set.Readings.SelectMany(r => r.Values).Select(v => v.Property).Where(p => p != null).Distinct().ToList();

            return set;
        }
    }
}
