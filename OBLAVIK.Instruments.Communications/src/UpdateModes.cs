/*
 * Four update modes numbered 0 to 3; NewerOnly is the default value.
 */
namespace OBLAVIK.Instruments.Communications
{
    public enum UpdateModes
    {
        NewerOnly,
        NewerAndSame,
        All,
        OnlyFiles,
    }
}
