/*
 * Keeps an in-memory copy of the channel and created-channel tables, loaded from a SQL Server
 * context that the class builds itself. Every lookup reads only that copy, so rows added elsewhere
 * are not seen until CacheProperties runs again, which CreateChannel can trigger. Loading also
 * gives each created channel that has no linked channel a new one and saves the link.
 * GetAllChannels and GetCreatedChannels with isPro true return the cached collections themselves,
 * so a caller that changes them changes the cache.
 */
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class ChannelDataCache:IChannels
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private ChannelCollection channels;
        private CreatedChannelCollection createdChannels;

        /// <summary>
        /// The connection string comes from the GAMDBContext setting, the context lives as long as
        /// this object, and both collections are filled before the constructor returns.
        /// </summary>
        public ChannelDataCache(ISaveableConfiguration configuration)
        {
            var connectionString = (string)configuration.Settings["GAMDBContext"];
            var contextOptions = new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();
            contextOptions.UseSqlServer(connectionString);
            db = new OBLAVIKGasAnalyserManagerContext(contextOptions.Options);

            CacheProperties();
        }

        /// <summary>
        /// Both collections are rebuilt from scratch. Channels must be loaded first, because
        /// creating a missing channel below takes its id from the largest cached channel id.
        /// </summary>
        private void CacheProperties()
        {
            channels = new ChannelCollection();
            var listChannels = db.Channels.Select(ch => ch).ToList();
            var listCategories = db.ChannelCategories.Select(cat => cat).ToList();
            var listUoMs = db.UoM.Select(uom => uom).ToList();

            foreach (var channel in listChannels)
            {
                // UoMName is looked up with First, so each channel's UoM must exist in the UoM
                // table or loading throws.
                channels.Add(new Channel
                {
                    Id = channel.Id,
                    Name = channel.Name,
                    Description = channel.Description,
                    Category = (int)(channel.CategoryId ?? 0),
                    CanAlarmTarget = channel.CanAlarmTarget,
                    UoM = channel.UoM,
                    UoMName = listUoMs.First(o => o.Id == channel.UoM).Name,

                    GAM1ChannelId = channel.Gam1channelId == null ? null : channel.Gam1channelId,
                    INCAChannelId = channel.IncachannelId == null ? null : channel.IncachannelId,
                    G5000ProtocolName = channel.G5kname
                });                
            }

            createdChannels = new CreatedChannelCollection();
            List<CreatedChannels> listRV = db.CreatedChannels.Select(ch => ch).ToList();            
            foreach (var item in listRV)
            {
                // -1 is only a placeholder: a row with a null ChannelId gets a newly created
                // channel, and its new id is saved at once, with one SaveChanges per repaired row.
                var id = (int)(item.ChannelId ?? -1);
                if (item.ChannelId == null)
                {                    
                    var newChannel = CreateChannel(item.Name, item.Description, item.UoM);
                    id = newChannel.Id;
                    item.ChannelId = newChannel.Id;
                    db.CreatedChannels.Update(item);
                    db.SaveChanges();
                }

                createdChannels.Add(new CreatedChannel { Id = item.Id, Name = item.Name, Channel = id, Melletor = item.Melletor, G5K = item._5k, Inca = item.Inca});
            }
        }

        /// <summary>
        /// Returns the first cached channel whose name matches without regard to case, and also its
        /// UoM when requireUoMMatch is set. Only Melletor and G5000 are handled, so any other
        /// platform, Inca included, gets null.
        /// </summary>
        public Channel GetChannel(HardwarePlatform platform,string name, short uomId, bool requireUoMMatch)
        {
            switch (platform)
            {
                case HardwarePlatform.Melletor:
                    return channels.FirstOrDefault(c => string.Compare(c.Name, name, true) == 0 &&
                                                        (!requireUoMMatch || (requireUoMMatch && c.UoM == uomId)));
                case HardwarePlatform.G5000:                    
                    return channels.FirstOrDefault(c =>
                    {
                        // The G5000 protocol name is used when set, else the plain name; it may
                        // list alternatives split by '|', and a match on any one counts, so
                        // 'CH4|Methane' matches 'methane'.
                        var g5000Name = String.IsNullOrEmpty(c.G5000ProtocolName) ? c.Name : c.G5000ProtocolName;
                        if (String.IsNullOrEmpty(g5000Name))
                            return false;

                        var nameParts = g5000Name.Split('|');
                        foreach (var part in nameParts)
                        {
                            if (string.Compare(part, name, true) == 0)
                                if (!requireUoMMatch || (requireUoMMatch && c.UoM == uomId))
                                    return true;
                        }

                        return false;
                    });
            }

            return null;
        }

        public Channel CreateChannel(string name, string description, short uomId, bool refresh = false)
        {
            // UoM ids above 35 fall back to 0, and the lookup at the end also uses the adjusted
            // id.
            if (uomId > 35)
                uomId = 0;

            // The new id is one above the largest cached id, for example 41 when the cached ids
            // reach 40, so it relies on the cache being current. UoM 3 or 4 gives category 0 and
            // any other UoM gives category 5.
            var newChannel = new Channels()
            {
                Id = channels.Max(channel => channel.Id) + 1,
                Name = name,
                UoM = uomId,
                Description = description,
                CategoryId = (uomId == 3 || uomId == 4) ? 0 : 5
            };

            db.Channels.Add(newChannel);
            var result = db.SaveChanges();

            // With refresh, the whole cache is reloaded, which also links created channels again;
            // otherwise only the new entry is added, with no alarm target and no platform ids.
            if (refresh)
                CacheProperties();
            else
            {
                var listUoMs = db.UoM.Select(uom => uom).ToList();
                this.channels.Add(new Channel
                {
                    Id = newChannel.Id,
                    Name = newChannel.Name,
                    Description = newChannel.Description,
                    Category = (int)(newChannel.CategoryId ?? 0),
                    CanAlarmTarget = false,
                    UoM = newChannel.UoM,
                    UoMName = listUoMs.First(o => o.Id == newChannel.UoM).Name,

                    GAM1ChannelId = null,
                    INCAChannelId = null,
                    G5000ProtocolName = null
                });                
            }
            
            // This returns the first cached channel with this name and UoM, so an earlier channel
            // that shares both is returned instead of the new one.
            return this.channels.FirstOrDefault(c => string.Compare(c.Name, name, true) == 0 && c.UoM == uomId);
        }

        public Channel GetChannel(HardwarePlatform platform ,int channelId, short uomId, bool requireUoMMatch)
        {
            // Each platform matches a different id field: Inca uses INCAChannelId, G5000
            // uses GAM1ChannelId, Melletor uses the own Id.
            return channels.FirstOrDefault(c => platform == HardwarePlatform.Inca && c.INCAChannelId == channelId &&
                                                            (!requireUoMMatch || (requireUoMMatch && c.UoM == uomId)) ||
                                                        (platform == HardwarePlatform.G5000 && c.GAM1ChannelId == channelId &&
                                                            (!requireUoMMatch || (requireUoMMatch && c.UoM == uomId))) ||
                                                        (platform == HardwarePlatform.Melletor && c.Id == channelId &&
                                                            (!requireUoMMatch || (requireUoMMatch && c.UoM == uomId))));
        }

        public CreatedChannelCollection GetCreatedChannels(bool isPro = true)
        {
            // Without pro, LAT and LONG are left out and a new collection is returned, so the
            // cached one stays unchanged.
            if (!isPro)
            {
                var filtered = new CreatedChannelCollection();
                filtered.AddRange(createdChannels.Where(x => x.Name != "LAT" && x.Name != "LONG"));
                return filtered;
            }
            else
            {
                return createdChannels;
            }
        }

        public ChannelCollection GetAllChannels()
        {
            return channels;
        }
    }
}
