/*
 * Serves channel lists over HTTP GET from the injected IChannels source rather than the database
 * context: all channels, a single channel by id, or only those flagged CanAlarmTarget. Each
 * request calls GetAllChannels and filters its result in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ChannelsController : Controller
    {
        private readonly OBLAVIKGasAnalyserManagerContext DatabaseContext;
        private ILogger logger;
        private IChannels channels;
        public ChannelsController(OBLAVIKGasAnalyserManagerContext context, ILogger<ChannelsController> logging, IChannels channelCache)
        {
            DatabaseContext = context;
            logger = logging;
            channels = channelCache;
        }

        // GET: api/Channels
        [HttpGet("{id?}")]
        public ActionResult<ChannelCollection> Index(int? id)
        {
            // With no id in the route (api/Channels), the full collection is returned as is.
            if (!id.HasValue)
            {
                // Return all channels
                return channels.GetAllChannels();
            }

            // Return only single ID
            var chans = new ChannelCollection
            {
                channels.GetAllChannels().Find(c => c.Id == id)
            };


            // The collection always holds exactly one entry, whatever Find gives back when no Id
            // matches, for example api/Channels/7 when there is no channel 7.
            return chans;
        }

        [HttpGet("AlarmTargets")]
        public ActionResult<ChannelCollection> GetAlarmableChannels()
        {
            // Builds a new collection, so filtering leaves the source list untouched; order
            // follows GetAllChannels.
            var alarms = new ChannelCollection();
            alarms.AddRange(
                from c in channels.GetAllChannels()
                where c.CanAlarmTarget
                select c
                );
            return alarms;
        }
    }
}
