/*
 * Byte validity values; AllOther's 0x03 has the same bits as Time 0x01 and Date 0x02 combined.
 */
namespace OBLAVIK.Instruments.Communications
{
    public enum ValidityFlags : byte
    {
        Nothing = 0x00,
        Time = 0x01,
        Date = 0x02,
        AllOther = 0x03, 

    }
}
