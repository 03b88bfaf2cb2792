namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol
{
    /// <summary>
    /// Helper Enum to return the result of Comparing a firmware version string to a known database
    /// </summary>
    public enum VersionRelationship
    {
        /// <summary>
        /// Result of comparing a firmware version against a known version.
        /// </summary>
        IsOlder, 
        IsSame,
        IsNewer,
    }
}
