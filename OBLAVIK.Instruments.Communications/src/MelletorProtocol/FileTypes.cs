/*
 * Six file categories numbered implicitly 0 to 5; ZIPFILE is the default.
 */
namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public enum FileTypes
    {
        ZIPFILE,
        DATA_Z1,
        DATA_Z2,
        UI,
        MODULE,
        FILE,
    }
}
