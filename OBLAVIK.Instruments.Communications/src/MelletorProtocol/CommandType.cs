/*
 * Four command categories, numbered implicitly 0 to 3 in declaration order.
 */
namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public enum CommandType
    {
        File,
        SQL_Script,
        SOM_UI,
        SOM_DATA,
    }
}
