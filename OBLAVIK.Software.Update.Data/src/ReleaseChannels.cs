/*
 * Release channels an update may target; Default is the zero value.
 */
namespace OBLAVIK.Software.Update.Data
{
    public enum ReleaseChannels
    {
        Default,
        PreRelease,
        Beta,
        Alpha
    }
}
