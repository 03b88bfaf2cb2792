using Semver;

namespace OBLAVIK.Instruments.Communications.Data
{
    /// <summary>
    /// Contains information about a version of a delivered Software Component on an Instrument
    /// </summary>
    public class ComponentVersion
    {
        /// <summary>
        /// Create a new instance
        /// </summary>
        /// <param name="name">Name of the Delivered Component</param>
        /// <param name="semVersion">Version of the Delivered Component</param>
        public ComponentVersion( string name, SemVersion semVersion )
        {
            Name = name;
            Version = semVersion;
        }

        /// <summary>
        /// E.g VM, Sensor, Sensor3, External Comms, Memory1, Instrument SW
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Version of the Delivered Component
        /// </summary>
        public SemVersion Version { get; set; }
    }
}
