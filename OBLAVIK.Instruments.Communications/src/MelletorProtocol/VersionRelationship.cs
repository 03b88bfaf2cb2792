using System;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// Helper Enum to return the result of Comparing a firmware version string to a known database
    /// </summary>
    public enum VersionRelationship
    {
        /// <summary>
        /// InFile is older
        /// </summary>
        IsOlder, 
        /// <summary>
        /// In File is the same
        /// </summary>
        IsSame,
        /// <summary>
        /// Infile is Newer
        /// </summary>
        IsNewer,
    }
}
