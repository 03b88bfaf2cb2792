// Stand-in for the HexIO package (not served here). 018 only names its namespace (SerialPacket.cs
// `using HexIO;`) and calls none of its members; a namespace needs one type to exist.
namespace HexIO
{
    internal static class Namespace
    {
    }
}
