/*
 * Serves an HTTP API for gas-analyser data logging through an Entity Framework Core context. A
 * client first starts a session with POST LogSession/Start, which checks the instruments and
 * returns the new session id. It then posts readings to LogSession/{id}/LogData, and each reading
 * becomes one master row plus one row per kept value. PUT LogSession/{id}/End sets the session's
 * EndTime, and after that LogData refuses the session. GET rebuilds DataLog objects from the
 * stored rows, filtered by instrument, session name and time range, and resolves channel names and
 * units through IChannels.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.VisualBasic;
using Org.BouncyCastle.Pkcs;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using HardwarePlatform = OBLAVIK.Melletor.GasAnalyserManager.Data.HardwarePlatform;
using ChannelReadingTypes = OBLAVIK.Melletor.GasAnalyserManager.Data.ChannelReadingTypes;
using ReadingLoggingSession = OBLAVIK.Melletor.GasAnalyserManager.Data.ReadingLoggingSession;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    /// <summary>
    /// The [controller] token makes the base route api/DataLog.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class DataLogController : ControllerBase
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private readonly IChannels channels;
        private IActivityLogger auditLogger;

        /// <summary>
        /// Stores the context, the channel lookup and the activity logger passed in by dependency
        /// injection.
        /// </summary>
        public DataLogController(OBLAVIKGasAnalyserManagerContext context, IChannels ch, IActivityLogger auditLog)
        {
            this.db = context;
            this.channels = ch;
            this.auditLogger = auditLog;
        }

        /// <summary>
        /// Every filter is optional: a null time or instrument, or a blank sessionname, turns that
        /// condition off.
        /// </summary>
        [HttpGet]
        public async Task<List<DataLog>> GetDataLogsAsync(DateTime? fromTime, DateTime? toTime, int? instrument, string sessionname="")
        {
            // Fetches the full channel list once, so later lookups by channel id happen in memory.
            ChannelCollection allchannels = channels.GetAllChannels();

            ChannelCollection usedchannels = new ChannelCollection();

            List<DataLog> LoggedData = new List<DataLog>();
            // Caches one session object per session id, so all logs from the same session share a
            // single instance.
            List<ReadingLoggingSession> loggingsessions = new List<ReadingLoggingSession>();

            // Yields the distinct session ids that have an instrument link row matching the
            // filter. With rows (s1,i3), (s1,i5) and (s2,i3), instrument 3 gives [s1, s2] and
            // instrument 5 gives [s1]. With no instrument filter, a session that has no link rows
            // at all is still excluded. The list is materialised first so the next query can use
            // it in Contains.
            var InsSessions =
                (
                    from rlsi in db.ReadingLoggingSessionInstruments
                    where (!instrument.HasValue || instrument == rlsi.InstrumentId)
                    group rlsi by rlsi.SessionId into query
                    select query.FirstOrDefault().SessionId
                ).ToList();


            // Holds one ReadingProperty per channel id, shared by every value of that channel
            // across all returned logs.
            List<ReadingProperty> usedproperties = new List<ReadingProperty>();

            //Get all DataLogs (i.e. Master) where 
            var SessionData = await 
                (from dlm in db.DataLogMaster 
                join rls in db.ReadingLoggingSession 
                on dlm.LoggingSessionId equals (long?)rls.Id
                where
                 (string.IsNullOrWhiteSpace(sessionname) || rls.SessionName == sessionname) &&
                 InsSessions.Contains(rls.Id) &&
                 (!fromTime.HasValue || dlm.TimeStamp >= fromTime) &&
                 (!toTime.HasValue || dlm.TimeStamp <= toTime)
                select new { dlm, rls }).ToListAsync();

            // Each master row issues its own query for its values, so the number of queries grows
            // with the number of rows.
            foreach (var dbrdg in SessionData)
            {
                // The long id is narrowed to int.
                DataLog log = new DataLog()
                {
                    TimeStamp = dbrdg.dlm.TimeStamp,
                    Id = (int)dbrdg.dlm.Id
                };

                var ls = loggingsessions.Find(c => c.Id == dbrdg.dlm.LoggingSessionId);
                if (ls == null)
                {
                    // Copies only Id, ComputerName and UserId; a null UserId becomes Guid.Empty.
                    ls = new Data.ReadingLoggingSession { Id = (int)dbrdg.rls.Id, ComputerName = dbrdg.rls.ComputerName, UserId = dbrdg.rls.UserId ?? Guid.Empty };
                    loggingsessions.Add(ls);
                }
                log.LoggingSession = ls;

                log.Values = new List<DataLogValue>();

                // The inner join with Channels orders the values by the channel's SortOrder. It
                // also drops any value whose ChannelId matches no channel row.
                var rvs = await (from rv in db.DataLogValues
                                 join ch in db.Channels
                                 on rv.ChannelId equals (int?)ch.Id
                                 where rv.ReadingId == dbrdg.dlm.Id
                                 orderby ch.SortOrder
                                 select rv).ToListAsync();

                foreach (DataLogValues v in rvs)
                {
                    // Builds the property only the first time a channel id appears; later values
                    // reuse it.
                    ReadingProperty dataProperty = usedproperties.Find(p => p.ChannelId == v.ChannelId);
                    if (dataProperty == null)
                    {
                        //If the reading property (ReadingProperty) has not been used in a DataLog entry yet, add it to the collection
                        Channel channel = allchannels.Find(x => x.Id == v.ChannelId);
                        if (channel != null && !usedchannels.Contains(channel))
                        {
                            usedchannels.Add(channel);
                        }
                        // A channel named "Pump" becomes a PumpStatus property, and every other
                        // channel becomes a Channel property.
                        dataProperty = new ReadingProperty
                        {
                            Name = channel.Name,
                            ChannelId = v.ChannelId,
                            PropertyType = channel.Name == "Pump" ? ReadingPropertyTypes.PumpStatus : ReadingPropertyTypes.Channel,
                            UoMName = channel.UoMName,
                            UoMId = (int)channel.UoM
                        };
                        // Inserting at Count appends, so properties keep the order in which
                        // channels were first seen.
                        usedproperties.Insert(usedproperties.Count, dataProperty);
                    }
                    // A null stored value reads as 0, and the stored status byte is cast back to
                    // ReadingStatus.
                    ChannelValue vv = new ChannelValue()
                    {
                        Number = (double)v.Value.GetValueOrDefault(),
                        Status = (Data.ReadingStatus)v.ValueStatus
                    };
                    // ReadingId is non-null here because the query matched it to the master id. A
                    // missing value type falls back to 4, and a missing instrument id becomes 0.
                    log.Values.Add(new DataLogValue()
                    {
                        DataLogId = (int)v.ReadingId.Value,
                        Value = vv,
                        ValueType = (ChannelReadingTypes)(v.ValueType ?? 4),
                        ChannelId = v.ChannelId,
                        DeviceChannelId = v.DeviceChannelId,
                        Instrumentid = v.InstrumentId.GetValueOrDefault(),
                        Property = dataProperty
                    });
                }
                LoggedData.Add(log);
            }

            // The list is already complete; awaiting Task.FromResult just returns it.
            return await Task.FromResult(LoggedData);
        }

        [HttpPost("LogSession/Start")]
        public async Task<ActionResult<int>> StartLoggingSession([FromBody] ReadingLoggingSession log)
        {
            //ActionResult declaration allows defining different HTTP codes to be returned:
            // BadRequest, NotFound, etc.

            if (log.InstrumentsIDs.Any())
            {
                // Returns only the requested ids that exist in Instruments.
                var queryresult = await (from ins in db.Instruments where log.InstrumentsIDs.Contains(ins.Id) select ins.Id).ToListAsync();
                var inslist = queryresult.ToList();
                // Duplicate ids also fail this count check: a request of [3, 3] finds 1 row
                // against a count of 2.
                if (inslist == null || inslist.Count != log.InstrumentsIDs.Count)
                {
                    return BadRequest("One or more instruments in this session do not exist");
                }

                // EndTime is left null, which marks the session as open.
                var session = new DataAccess.ReadingLoggingSession()
                {
                    ComputerName = log.ComputerName,
                    StartTime = log.StartTime,
                    Interval = log.Interval,
                    SessionName = log.SessionName,
                    UserId = log.UserId
                };

                db.ReadingLoggingSession.Add(session);
                // This first save makes the database generate session.Id. The link rows below need
                // that id, so the two saves must stay in this order.
                var result = await db.SaveChangesAsync();

                if (result <= 0)
                {
                    return BadRequest("Failed to save session " + log.SessionName);
                }

                // Adds one link row per requested instrument, which is what the GET instrument
                // filter later reads.
                foreach (var id in log.InstrumentsIDs)
                {
                    db.ReadingLoggingSessionInstruments.Add(new DataAccess.ReadingLoggingSessionInstruments()
                    {
                        InstrumentId = id,
                        SessionId = session.Id
                    });
                }
                result = await db.SaveChangesAsync();

                // The generated long id is returned as int.
                return (int)session.Id;
            }

            // A session with an empty instrument list is rejected before anything is written.
            return BadRequest("No instruments associated with this session");
        }

        [HttpPost("LogSession/{sessionId}/LogData")]
        public async Task<ActionResult<int>> LogDataAsync(int sessionId, [FromBody] DataLog data)
        {
            //ActionResult declaration allows defining different HTTP codes to be returned:
            // BadRequest, NotFound, etc.

            var session = await (from rls in db.ReadingLoggingSession where rls.Id == sessionId select rls).FirstOrDefaultAsync();

            if (session == null)
            {
                // An unknown session gives 400, not 404.
                return BadRequest($"Session {sessionId} does not exist");
            }

            // Once End has set EndTime, the session accepts no more data.
            if (session.EndTime != null)
            {
                return BadRequest($"Session {sessionId} is closed");
            }

            // The timestamp comes from the client, not from the server clock.
            var dbrdg = new DataAccess.DataLogMaster
            {
                LoggingSessionId = sessionId,
                TimeStamp = data.TimeStamp
            };
            db.DataLogMaster.Add(dbrdg);
            // Exactly one row is expected, and saving fills dbrdg.Id, which the value rows below
            // reference.
            var result = await db.SaveChangesAsync();

            if (result == 1)
            {
                foreach (var v in data.Values)
                {
                    // The pump status and the instrument's channels (the gas values) are kept; a
                    // channel the service does not know by name is left out.
                    var pumpStatus = v.Property.PropertyType == ReadingPropertyTypes.PumpStatus;
                    // Values with a null Value are skipped, as are values whose property type is
                    // neither PumpStatus nor Channel.
                    if (v.Value != null && (pumpStatus || v.Property.PropertyType == ReadingPropertyTypes.Channel))
                    {
                        // The channel is resolved by property name and unit on the Melletor
                        // platform; if none is found, the value is dropped.
                        Channel channel = channels.GetChannel(HardwarePlatform.Melletor, v.Property.Name, (short)v.Property.UoMId, true);
                        if (channel == null) continue;
                        // The cast throws if Value holds any type other than ChannelValue.
                        ChannelValue vv = (ChannelValue)v.Value;
                        // The double value is narrowed to float. Pump status is always stored as
                        // AgentLinear, whatever value type the client sent.
                        var rdgvalue = new DataAccess.DataLogValues()
                        {
                            ReadingId = dbrdg.Id,
                            Value = (float)vv.Number,
                            ValueStatus = (byte)vv.Status,
                            ChannelId = channel.Id,
                            ValueType = (byte)(pumpStatus ? ChannelReadingTypes.AgentLinear : v.ValueType),
                            InstrumentId=v.Instrumentid
                        };
                        db.DataLogValues.Add(rdgvalue);
                    }
                }
                // This count covers only the value rows. For example, three kept values return
                // Ok(3).
                result = await db.SaveChangesAsync();
                return Ok(result);
            }
            else
            {
                return BadRequest("Could not save new ReadingMaster");
            }
        }

        [HttpPut("LogSession/{sessionId}/End")]
        public async Task<ActionResult<int>> EndLoggingSession(int sessionId, [FromBody] DateTime end)
        {
            // The session is looked up synchronously, unlike the other endpoints.
            var dbsession = (from x in db.ReadingLoggingSession where x.Id == sessionId select x).FirstOrDefault();

            if (dbsession == null)
            {
                return NotFound();
            }
            // Do not allow two calls of EndLongSession: the second calll is likely a fault!
            if (dbsession.EndTime.HasValue)
            {
                // Returns Ok without changing anything, so the first recorded end time is kept.
                return Ok();
            }

            // The end time is taken from the request body as sent.
            dbsession.EndTime = end;
            int result = await db.SaveChangesAsync();
            if (result > 0)
            {
                return Ok();
            }
            else
            {
                return BadRequest("Error while recording session " + dbsession.SessionName + " end time.");
            }
        }
    }
}
