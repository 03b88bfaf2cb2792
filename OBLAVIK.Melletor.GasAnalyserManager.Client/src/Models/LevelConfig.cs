using System;

using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    /// <summary>
    /// Holds the current selection context shared by the client; all members are set from outside
    /// and may be null until assigned.
    /// </summary>
    public class LevelConfig
    {
        /// <summary>
        /// The currently selected SPP
        /// </summary>
        public SamplePointProfileModel SPP { get; set; }

        /// <summary>
        /// The currently selected Spoint phrasing list. May be the global list or a SPP specific list.
        /// </summary>
        public PhraseList Phrases { get; set; }

        /// <summary>
        /// Channels Include GA and Inst channels
        /// </summary>
        public Data.ChannelCollection Channels { get; set; }

        /// <summary>
        /// Global application settings
        /// </summary>
        public ApplicationConfig Settings { get; set; }

        /// <summary>
        /// Readings with out a collection id will send to this Sample Point
        /// </summary>
        public SamplePoint NoIDSP { get; set; }

        /// <summary>
        /// Contains Timezone and other user specific settings
        /// </summary>
        public UserSettings UserSettings { get; set; }
        public Guid CurrentUserId { get; set; }
    }

}
