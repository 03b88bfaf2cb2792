/*
 * Kinds of update package; Unspecified, value 0, is the default when unset.
 */
namespace OBLAVIK.Software.Update.Data
{
    public enum ApplicationTypes
    {
        Unspecified,
        Windows,
        Firmware
    }
}
