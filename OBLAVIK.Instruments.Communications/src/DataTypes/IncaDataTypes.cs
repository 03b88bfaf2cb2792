/*
 * Declares eleven public classes, each with no members, so they hold no data or behaviour and can
 * serve only as type names.
 */
namespace OBLAVIK.Instruments.Communications.DataTypes{
    public class Int64BE
    {

    }
    public class UInt64BE
    {
    }

    public class Int32BE
    {
    }

    public class UInt32BE
    {
    }

    public class Int16BE
    {
    }
    public class UInt16BE
    {
    }

    public class SingleBE
    {
    }

    public class DoubleBE
    {
    }

    public class AnsiString
    {
    }

    public class FixedLengthAnsiString
    {
    }

    public class FixedLengthUnicodeString
    {
    }


}
