using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public class ServiceInformation
    {
        public Guid ServiceInstallationId { get; set; }

        /// <summary>
        /// Database server information to establish connection.
        /// </summary>
        public DatabaseConfiguration Database { get; set; }

        /// <summary>
        /// The version of the software service that is currently running
        /// </summary>
        public string ServiceVersion { get; set; }

        /// <summary>
        /// The version of the database schema which the server supports
        /// </summary>
        public int? DatabaseVersion { get; set; }

        /// <summary>
        /// Gets or Sets the status of the service
        /// </summary>
        public ServerStatus Status { get; set; }

        public String OrganisationName { get; set; }
        public String SupportName { get; set; }
        public String SupportPhone { get; set; }
        public String SupportEmail { get; set; }
    }

    public enum AlarmTargetTypes { Alarm, Target}
    /// <summary>
    /// Flag values are powers of two so several reading types can be combined, e.g. Raw | Filtered
    /// = 24.
    /// </summary>
    [Flags]
    public enum ChannelReadingTypes
    {
        UserLinear = 1,
        FactoryLinear = 2,
        AgentLinear = 4,
        Raw = 8,
        Filtered = 16,
        PeakMin = 32,
        PeakMax = 64,
        Integer10thPercision = 128,
        Integer100thPercision = 256,
        Logarithmic = 512
    }

    /// <summary>
    /// Its members differ from ReadingStatusTypes in WebDTO.cs; the two are separate types.
    /// </summary>
    public enum ReadingStatus
    {
        Good, UnderRange, Bottomed, OverRange, Topped, Error, NotConfigured, ConfigurationError, NoData
    }
}
