namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Client
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using OBLAVIK.Melletor.GasAnalyserManager.Data;
    using OBLAVIK.Melletor.GasAnalyserManager.DataExport;

    /// <summary>
    /// The offline store: what is downloaded from the service to work without it, and what is
    /// made offline to be uploaded later. Saved to disk as JSON.
    /// </summary>
    public class LocalStore
    {
        public SamplePoint NoId { get; set; }
        public ApplicationConfig Config { get; set; }
        public UserAccountData User { get; set; }
        public List<SamplePointProfile> ProfileList { get; set; }
        public PhraseList Phrases { get; set; }
        public UserSettings UserSettings { get; set; }
        public EmailCredentials Email { get; set; }
        public ChannelCollection Channels { get; set; }
        public ReadingTagTypeCollection TagTypes { get; set; }
        public List<ReadingProperty> Properties { get; set; }
        public TopLevelGroupList TopLevels { get; set; } = new TopLevelGroupList();
        public List<SamplingRoute> Routes { get; set; } = new List<SamplingRoute>();
        public List<Technician> Technicians { get; set; } = new List<Technician>();
        public List<GasMix> GasMixes { get; set; } = new List<GasMix>();
        public List<GasComponent> GasComponents { get; set; } = new List<GasComponent>();
        public CsvMappingCollection CsvMaps { get; set; } = new CsvMappingCollection();
        public ReadingsExportConfigCollection ReadingsExports { get; set; } = new ReadingsExportConfigCollection();
        public List<Instrument> Instruments { get; set; }
        public List<ReadingDownloadActivity> ReadingDownloads { get; set; } = new List<ReadingDownloadActivity>();
        public List<Reading> Readings { get; set; } = new List<Reading>();

        /// <summary>Gets or sets the values of each reading, by reading Id.</summary>
        public Dictionary<long, List<ReadingValue>> ReadingValues { get; set; } = new Dictionary<long, List<ReadingValue>>();

        /// <summary>Gets or sets the tag activities, by tagged reading Id.</summary>
        public Dictionary<long, ReadingTagActivity> TagActivities { get; set; }

        /// <summary>Gets the sites by Id; built when the store is downloaded or loaded.</summary>
        [JsonIgnore]
        public Dictionary<int, TopLevelGroup> TLGSearch { get; } = new Dictionary<int, TopLevelGroup>();

        /// <summary>Gets the groups by Id; built when the store is loaded.</summary>
        [JsonIgnore]
        public Dictionary<int, SecondLevelGroup> SLGSearch { get; } = new Dictionary<int, SecondLevelGroup>();

        /// <summary>Gets the sample points by Id; built when the store is loaded.</summary>
        [JsonIgnore]
        public Dictionary<int, SamplePoint> SPSearch { get; } = new Dictionary<int, SamplePoint>();
    }
}
