/*
 * Implements the byte-level request and reply exchange of the G2000 serial protocol over an
 * ISerialTransport. A command goes out as '<', the command id, the data and a one-byte additive
 * checksum, and its id is kept in lastCommand for reply parsing and exceptions. A reply is read
 * either whole through GetReply or GetReplyAsync, which check the '>' start and the checksum
 * together, or field by field after GetReplyHeader. In that case each Read helper adds its bytes
 * to a caller-held running sum, which ReadAndValidateChecksum compares at the end. Multi-byte
 * numbers arrive big-endian and are reversed before BitConverter decodes them, except in
 * ReadUshortLE.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    public class G2000SerialProtocol
    {
        /// <summary>
        /// Passing this as a command id suppresses the '&lt;' and id header bytes in SendCommand,
        /// SendPartialCommand and CommandPacket.
        /// </summary>
        public const byte NoCommand = 0xFF;
        public const byte CommandStart = (byte)'<';
        public const byte ReplyStart = (byte)'>';
        protected const byte NonNumeric = 0;

        /// <summary>
        /// Set by each send; GetReply uses it for the 0x74 checksum rule, and every
        /// InstrumentCommunicationsException carries it.
        /// </summary>
        protected byte lastCommand;

        public const int ExceptionCommandNotSupported = 1;
        public const int ExceptionChecksumError = 2;
        public const int ExceptionReplyTimeout = 3;
        public const int ExceptionExpectedReplyStart = 4;
        public const int ExceptionUnexpectedByte = 5;
        public const int ExceptionErrorOccurred = 6;

        protected ISerialTransport transport;

        public G2000SerialProtocol( ISerialTransport transport )
        {
            this.transport = transport;
        }

        /// <summary>
        /// The frame is a 2-byte header, length data bytes and a 1-byte checksum. A data array
        /// longer than length makes CopyTo throw. Example: command 0x10 with data 0x05 sends 3C 10
        /// 05 51, since 0x3C + 0x10 + 0x05 = 0x51.
        /// </summary>
        protected void SendCommand( byte cmdId, byte[] data = null, int length = 0 )
        {
            byte[] buffer = new byte[2 + length + 1];

            // With NoCommand the two header positions stay zero and add nothing to the checksum.
            if (cmdId != NoCommand)
            {
                buffer[0] = CommandStart;
                buffer[1] = cmdId;
            }
            if (data != null) { data.CopyTo(buffer, 2); }
            buffer[2 + length] = CalcChecksum(buffer, 2 + length);
            transport.Flush();

            // Bytes go out one at a time with a 2 ms pause after each, so a 3-byte frame takes at
            // least 6 ms.
            for (int ii = 0; ii < buffer.Length; ii++)
            {
                transport.WriteBytes(buffer, ii, 1);
                System.Threading.Thread.Sleep(2);
            }

            lastCommand = cmdId;
        }
        
        // Send the command but leave off the checksum. Returns the value of the checksum
        protected byte SendPartialCommand( byte cmdId, byte[] data = null, int length = 0 )
        {
            // Uses the same framing as SendCommand but leaves off the trailing checksum; the
            // returned sum covers the header and data, so the caller can keep adding to it for
            // bytes it writes itself with WriteByte.
            byte[] buffer = new byte[2 + length ];

            if( cmdId != NoCommand )
            {
                buffer[0] = CommandStart;
                buffer[1] = cmdId;
            }
            if (data != null) { data.CopyTo(buffer, 2); }
            transport.Flush();

            for( int ii = 0; ii < buffer.Length; ii++ )
            {
                transport.WriteBytes( buffer, ii, 1 );
                System.Threading.Thread.Sleep( 2 );
            }

            lastCommand = cmdId;
            return CalcChecksum( buffer, 2 + length );
        }

        // Send exactly what is asked and nothing more.
        protected void WriteByte( byte b )
        {
            transport.WriteBytes( new byte[] {b}, 0, 1 );
        }

        /// <summary>
        /// Sums the first length bytes and wraps modulo 256: 0xF0 + 0x20 gives 0x10.
        /// </summary>
        protected byte CalcChecksum( byte[] buffer, int length )
        {
            byte csum = 0;
            for( int ii = 0; ii < length; ii++ )
            {
                csum += buffer[ii];
            }

            return csum;
        }

        // Used to read and accumulate all remaining bytes
        private void CalcChecksum( byte[] buffer, int offset, int length, ref byte csum )
        {
            for( int ii = 0; ii < length; ii++ )
            {
                csum += buffer[offset + ii];
            }
        }

        /// <summary>
        /// Adds the byte to the caller's running checksum; the parameterless overload reads without
        /// summing.
        /// </summary>
        protected byte ReadByte( ref byte csum )
        {
            byte[] buffer = new byte[1];
            transport.ReadBytes( buffer, 0, 1);
            csum += buffer[0];
            return buffer[0];
        }

        protected byte ReadByte()
        {
            byte[] buffer = new byte[1];
            transport.ReadBytes(buffer, 0, 1);
            return buffer[0];
        }

        /// <summary>
        /// Repeats the transport read because one call may return fewer bytes than asked, advancing
        /// by however many arrived until length bytes are in; the checksum is added once, after the
        /// loop.
        /// </summary>
        public void ReadBytes( byte[] buffer, int offset, int length, ref byte csum )
        {
            int offsetInc = length;
            int bytesRead = 0;
            int oldOffset = offset;
            do
            {
                bytesRead = transport.ReadBytes(buffer, oldOffset, offsetInc);
                offsetInc -= bytesRead;
                oldOffset += bytesRead;
            }
            while (offsetInc > 0);

            CalcChecksum(buffer, offset, length, ref csum);
        }
        
        /// <summary>
        /// Reads length bytes in wire order and stores them reversed, so wire bytes 0x12 0x34
        /// become 0x34 0x12 and BitConverter on a little-endian host yields 0x1234; the order does
        /// not change the checksum.
        /// </summary>
        private void ReadBytesReverseOrder( byte[] buffer, int offset, int length, ref byte csum )
        {
            byte[] buffer1 = new byte[length];
            ReadBytes( buffer1, 0, length, ref csum );
            int localOffset = 0;
            for( int ii = length - 1; ii >= 0; ii-- )
            {
                buffer[ii] = buffer1[localOffset++];
            }
        }

        /// <summary>
        /// Reads a fixed-width, zero-terminated field. With maxLength 8 and "AB\0" it stops after 3
        /// bytes, then reads and sums the 5 padding bytes so the stream stays aligned, and returns
        /// "AB".
        /// </summary>
        protected string ReadStringUntil( int maxLength, ref byte csum )
        {
            StringBuilder sb = new StringBuilder( maxLength );
            while( maxLength-- > 0 )
            {
                byte c = ReadByte( ref csum );
                if( c == NonNumeric )
                {
                    break;
                }
                sb.Append( (char)c );
            }

            while( maxLength-- > 0 )
            {
                ReadByte( ref csum );
            }

            return sb.ToString();
        }

        /// <summary>
        /// Unlike the fixed-width overload, this stops at stopAt, which is consumed and summed but
        /// not returned, or after maxLength bytes, and reads nothing further.
        /// </summary>
        protected string ReadStringUntil( byte stopAt, int maxLength, ref byte csum )
        {
            StringBuilder sb = new StringBuilder( maxLength );
            while( maxLength-- > 0 )
            {
                byte c = ReadByte( ref csum );
                if( c == stopAt ){break;}
                sb.Append( (char)c );
            }
            return sb.ToString();
        }

        protected ushort ReadUshort( ref byte csum )
        {
            byte[] buffer = new byte[2];
            ReadBytesReverseOrder( buffer, 0, 2, ref csum );
            return BitConverter.ToUInt16( buffer, 0 );
        }

        protected ushort ReadUshortLE(ref byte csum)
        {
            return BitConverter.ToUInt16(ReadBytes(2, ref csum), 0);
        }

        protected short ReadShort(ref byte csum)
        {
            byte[] buffer = new byte[2];
            ReadBytesReverseOrder(buffer, 0, 2, ref csum);
            return BitConverter.ToInt16(buffer, 0);
        }

        protected int ReadLong( ref byte csum )
        {
            byte[] buffer = new byte[4];
            ReadBytesReverseOrder( buffer, 0, 4, ref csum );
            return BitConverter.ToInt32( buffer, 0 );
        }

        protected float ReadFloat( ref byte csum )
        {
            byte[] buffer = new byte[4];
            ReadBytesReverseOrder( buffer, 0, 4, ref csum );
            return BitConverter.ToSingle( buffer, 0 );
        }

        /// <summary>
        /// The checksum byte itself is read without being added to any sum.
        /// </summary>
        protected void ReadAndValidateChecksum( byte checkSum )
        {
            byte[] buffer = new byte[1];
            transport.ReadBytes(buffer, 0, 1);
            if (buffer[0] != checkSum)
            {
                throw new InstrumentCommunicationsException(ExceptionChecksumError, lastCommand, string.Format("Read {0}, expected {1}", buffer[0], checkSum));
            }
        }

        /// <summary>
        /// With stopAt 0 it stops at the first non-digit byte; otherwise it stops only at stopAt,
        /// so other characters reach Int32.Parse. Bytes '1','2',',' with stopAt ',' return 12 with
        /// terminatingByte ','. The terminator is consumed and summed. If maxLength runs out first,
        /// terminatingByte stays 0, and an empty digit run makes Int32.Parse throw FormatException.
        /// </summary>
        protected int ReadAsAsciiInt32Until( byte stopAt, int maxLength, ref byte csum, out byte terminatingByte )
        {
            StringBuilder sb = new System.Text.StringBuilder( maxLength );
            terminatingByte = 0;

            while( maxLength-- > 0 )
            {
                byte c = ReadByte( ref csum );
                if(
                    ( stopAt != 0 && c == stopAt ) || 
                    ( stopAt == 0 && char.IsDigit( (char)c ) == false )
                )
                {
                    terminatingByte = c;
                    break;
                }
                sb.Append( (char)c );
            }

            return Int32.Parse( sb.ToString() );
        }

        /// <summary>
        /// Reads a complete reply of expectedDataLength + 2 bytes: the '&gt;' start, the data and
        /// the checksum. The first read takes the start and the first data byte, or the checksum
        /// when no data is expected, and the rest fill positions 2 onward. The checksum covers
        /// '&gt;' and the data, so data 01 02 arrives as 3E 01 02 41.
        /// </summary>
        protected byte[] GetReply(int expectedDataLength)
        {
            byte[] buffer = new byte[expectedDataLength + 2];
            transport.ReadBytes(buffer, 0, 2);
            // A leading "%%" pair is the instrument's not-supported reply.
            if (buffer[0] == '%' && buffer[1] == '%') // Command not supported error occurred!
            {
                throw new InstrumentCommunicationsException(ExceptionCommandNotSupported, lastCommand, "");
            }
            else if (buffer[0] != ReplyStart)
            {
                throw new InstrumentCommunicationsException(ExceptionExpectedReplyStart, lastCommand, String.Format("Got {0}, {1} to follow", (int)buffer[0], transport.IncomingByteCount));
            }

            // The reply to command 0x74 is checksummed without the reply start byte.
            if (lastCommand == 0x74)
            {
                // Zeroing the start byte removes it from the sum computed below.
                buffer[0] = 0;
            }

            if (expectedDataLength > 0)
            {
                byte readSum = 0;
                ReadBytes(buffer, 2, expectedDataLength, ref readSum);
            }

            if (CalcChecksum(buffer, expectedDataLength + 1) != buffer[expectedDataLength + 1])
            {
                throw new InstrumentCommunicationsException(ExceptionChecksumError, lastCommand, "");
            }

            // Strips the start byte and the checksum and returns only the data, which is empty
            // when expectedDataLength is 0.
            byte[] realData = new byte[expectedDataLength];
            int i = 1;
            int j = 0;
            for (; i <= expectedDataLength; i++) { realData[j++] = buffer[i]; }
            return realData;
        }

        /// <summary>
        /// Runs the same parsing as GetReply on the thread pool and also turns a leading "##" into
        /// ExceptionErrorOccurred; any exception surfaces when the task is awaited.
        /// </summary>
        protected async Task<byte[]> GetReplyAsync(int expectedDataLength)
        {
            return await Task.Run(() =>
            {
                byte[] buffer = new byte[expectedDataLength + 2];
                transport.ReadBytes(buffer, 0, 2);
                if (buffer[0] == '%' && buffer[1] == '%') // Command not supported error occurred!
                {
                    throw new InstrumentCommunicationsException(ExceptionCommandNotSupported, lastCommand, "");
                }
                else if (buffer[0] == '#' && buffer[1] == '#') // Error occurred!
                {
                    throw new InstrumentCommunicationsException(ExceptionErrorOccurred, lastCommand, "");
                }
                else if (buffer[0] != ReplyStart)
                {
                    throw new InstrumentCommunicationsException(ExceptionExpectedReplyStart, lastCommand, String.Format("Got {0}, {1} to follow", (int)buffer[0], transport.IncomingByteCount));
                }

                // The reply to command 0x74 is checksummed without the reply start byte.
                if (lastCommand == 0x74)
                {
                    buffer[0] = 0;
                }

                if (expectedDataLength > 0)
                {
                    byte readSum = 0;
                    ReadBytes(buffer, 2, expectedDataLength, ref readSum);
                }

                if (CalcChecksum(buffer, expectedDataLength + 1) != buffer[expectedDataLength + 1])
                {
                    throw new InstrumentCommunicationsException(ExceptionChecksumError, lastCommand, "");
                }

                byte[] realData = new byte[expectedDataLength];
                int i = 1;
                int j = 0;
                for (; i <= expectedDataLength; i++) { realData[j++] = buffer[i]; }
                return realData;
            });
        }


        /// <summary>
        /// Reads only the start of a reply, for parsing the rest field by field with the summing
        /// Read helpers. A '%' or '#' followed by the same byte throws. If the second byte differs,
        /// it replaces the first and must then be '&gt;' to pass. Returns '&gt;' on success.
        /// </summary>
        protected byte GetReplyHeader()
        {
            byte[] buffer = new byte[1];
            transport.ReadBytes(buffer, 0, 1);
            if (buffer[0] == '%' ) // Command not supported error occurred!
            {
                transport.ReadBytes(buffer, 0, 1);
                if (buffer[0] == '%') // Command not supported error occurred!
                {
                    throw new InstrumentCommunicationsException(ExceptionCommandNotSupported, lastCommand, "");
                }
            }
            else if (buffer[0] == '#') // Error occurred!
            {
                transport.ReadBytes(buffer, 0, 1);
                if (buffer[0] == '#') // Error occurred!
                {
                    throw new InstrumentCommunicationsException(ExceptionErrorOccurred, lastCommand, "");
                }
            }

            if (buffer[0] != ReplyStart)
            {
                throw new InstrumentCommunicationsException(ExceptionExpectedReplyStart, lastCommand, string.Empty );
            }

            return buffer[0];
        }

        /// <summary>
        /// Reads one byte and adds it to checksum once.
        /// </summary>
        protected byte ReadNextByte( ref byte checksum )
        {
            return ReadByte( ref checksum );
        }

        protected byte[] ReadBytes( int bytesToRead, ref byte checksum )
        {
            byte [] buffer = new byte[bytesToRead];

            ReadBytes( buffer, 0, bytesToRead, ref checksum );

            return buffer;
        }

        /// <summary>
        /// Stops after stopAfterByteCount bytes, on a read that returns nothing, or at stopAtByte;
        /// the stop byte is consumed but neither summed nor returned.
        /// </summary>
        protected byte[] ReadBytesTo( int stopAfterByteCount, byte stopAtByte, ref byte checksum )
        {
            MemoryStream buffer = new MemoryStream();
            var b = new byte[1];
            while( stopAfterByteCount-- > 0 )
            {
                if( transport.ReadBytes(b, 0, 1) < 1 || b[0] == stopAtByte )
                {
                    break;
                }

                checksum += b[0];
                buffer.Write( b, 0, 1 );
            }

            return buffer.ToArray();
        }

        /// <summary>
        /// Unlike ReadBytesTo, this adds the stop byte to the checksum before stopping, though the
        /// byte is still left out of the string.
        /// </summary>
        protected string ReadBytesAsStringTo( int stopAfterByteCount, byte stopAtByte, ref byte checksum )
        {
            var sb = new StringBuilder();
            var b = new byte[1];
            while( stopAfterByteCount-- > 0 )
            {
                if( transport.ReadBytes(b, 0, 1) < 1 )
                {
                    break;
                }

                var val = b[0];
                checksum += val;
                if( val == stopAtByte )
                {
                    break;
                }

                sb.Append( (char)val );
            }

            return sb.ToString();
        }

        /// <summary>
        /// Read reply for block write to the instrument.
        /// Returns the BlockAcknowledgements enum of YFNB
        /// </summary>
        protected BlockAcknowledgements WaitForBlockAcknowledgement()
        {
            // The acknowledgement byte is read without touching any checksum; any byte other than
            // 'N', 'F' or 'Y', including 'B', maps to Error.
            var rsp = ReadByte();
            switch (rsp)
            {
                case (byte)'N':
                    return BlockAcknowledgements.Bad;

                case (byte)'F':
                    return BlockAcknowledgements.Fail;

                case (byte)'Y':
                    return BlockAcknowledgements.Good;
            }

            return BlockAcknowledgements.Error;
        }
    }
}
