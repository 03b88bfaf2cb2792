/*
 * Builds outgoing byte sequences: DataPacket appends big-endian ushorts, raw bytes and strings to
 * an internal list, and CommandPacket adds the '<' start and command id up front and appends an
 * additive checksum in Finalise, which must be called last.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    [StructLayout( LayoutKind.Sequential )]
    public class DataPacket
    {
        internal List<byte> bytes = new List<byte>();

        public void Add( ushort us )
        {
            // Big-endian: 0x1234 adds 0x12 then 0x34.
            bytes.Add( (byte)(us / 256) );
            bytes.Add( (byte)(us % 256) );
        }

        public void Add( byte b )
        {
            bytes.Add(b);
        }

        public int Length => bytes.Count;

        public static implicit operator byte[]( DataPacket dp )
        {
            return dp.bytes.ToArray();
        }

        public void Add(byte[] morebytes)
        {
            bytes.AddRange( morebytes );
        }

        public void AddAnsiNullTerminatedString( string comment )
        {
            bytes.AddRange( Encoding.UTF8.GetBytes( comment ) );
            bytes.Add( (byte)0 );
        }

        /// <summary>
        /// For a positive length it writes exactly length bytes: "ABCDE" with length 3 gives "ABC",
        /// and "AB" with length 4 gives 'A','B',0,0.
        /// </summary>
        public void AddFixedLengthString( string text, int length )
        {
            var bytes = Encoding.ASCII.GetBytes( text );
            var remaining = length;
            foreach( var b in bytes)
            {
                this.bytes.Add( b );
                if( --remaining == 0 )
                {
                    break;
                }
            }

            while( remaining-- > 0 )
            {
                this.bytes.Add( 0 );
            }
        }
    }

    public class CommandPacket : DataPacket
    {

        public CommandPacket( byte commandId )
        {
            if( commandId != G2000SerialProtocol.NoCommand )
            {
                bytes.Add( G2000SerialProtocol.CommandStart );
                bytes.Add( commandId );
            }
        }

        /// <summary>
        /// Sums every byte added so far, header included, wrapping modulo 256, and appends the sum;
        /// bytes added after this call are not covered by it.
        /// </summary>
        public byte Finalise()
        {
            byte cs = 0;
            for (int i = 0; i < bytes.Count; i++) { cs += (byte)bytes[i]; }
            bytes.Add( cs );
            return cs;
        }
    }
}
