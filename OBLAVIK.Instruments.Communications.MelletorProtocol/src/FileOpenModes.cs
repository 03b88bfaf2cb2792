/*
 * Bit flags combined with |; OPEN_EXISTING is zero, and OPEN_APPEND (48) includes OPEN_ALWAYS
 * (16).
 */
namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public enum FileOpenModes : byte
    {
        READ = (1 << 0),
        WRITE = (1 << 1),
        OPEN_EXISTING = 0,
        CREATE_NEW = (1 << 2),
        CREATE_ALWAYS = (1 << 3),
        OPEN_ALWAYS = (1 << 4),
        OPEN_APPEND = (1 << 4 | 1 << 5)
    }
}
