/*
 * Declares channel lookup and creation: listing created or all channels, finding one channel by
 * hardware platform plus either its name or its numeric Id together with a unit-of-measure Id, and
 * creating a channel.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using Microsoft.EntityFrameworkCore;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public interface IChannels
    {
        CreatedChannelCollection GetCreatedChannels(bool isPro = true);

        ChannelCollection GetAllChannels();

        Channel GetChannel(HardwarePlatform platform, string name, short uoMId, bool requireUoMMatch = true);

        Channel GetChannel(HardwarePlatform platform, int channelId, short uoMId, bool requireUoMMatch = true);

        Channel CreateChannel(string name, string description, short uoMId, bool refresh = false);
    }
}
