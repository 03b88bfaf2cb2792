/*
 * Decodes the 8-byte memory-status reply as four consecutive values read with ReadUInt16BE: the GA
 * and GEM ID counts first, then the GA and GEM reading counts, an order that differs from the
 * property declarations.
 */
using System.IO;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    public class MemoryStatus
    {
        public MemoryStatus( byte[] buffer )
        {
            BinaryReader br = new BinaryReader( new MemoryStream( buffer ) );
            GAModeIdCount = br.ReadUInt16BE();
            GEMModeIdCount = br.ReadUInt16BE();
            GAModeReadingCount = br.ReadUInt16BE();
            GEMModeReadingCount = br.ReadUInt16BE();
        }

        public const int Size = 8;

        public ushort GAModeReadingCount { get; set; }

        public ushort GEMModeReadingCount { get; set; }

        public ushort GAModeIdCount { get; set; }

        public ushort GEMModeIdCount { get; set; }
    }
}
