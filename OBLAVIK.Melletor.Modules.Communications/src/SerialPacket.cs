using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using HexIO;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications
{

    /// <summary>
    /// This is the command set to talk to melletor modules
    /// over serial
    /// </summary>
    public class SerialPacket
    {
        /// <summary>
        /// This is represents the address it was sent to or 
        /// sent from. Sent to broadcast, replies have the 
        /// precise address of the module that sent them
        /// </summary>
        public byte Address { get; set; }

        /// <summary>
        /// This is a packet incrementing number that allows for 
        /// multiple outstanding requests with the responses being
        /// matched by the sequence number.
        /// </summary>
        public byte Sequence { get; set; }

        public CommandCode CommandCode { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// Create a command packet to send to the module
        /// </summary>
        internal SerialPacket(byte address, byte sequence, CommandCode commandCode, byte[] data)
        {
            this.Address = address;
            this.Sequence = sequence;
            this.Data = data;
            this.CommandCode = commandCode;
        }

        /// <summary>
        /// Creates a new packet object to send to a connected module
        /// </summary>
        public static SerialPacket Create(byte address, byte sequence, CommandCode commandCode, byte[] data)
        {
            return new SerialPacket(address, sequence, commandCode, data);
        }
        
        public static async Task<SerialPacket> ReadAsync(IModuleTransport transport)
        {
            // Header layout: address, sequence, command, then a 2-byte little-endian payload
            // length.
            var header = new byte[5];
            byte[] data = null;

            var packetStatus = PacketStatuses.Unintialised;

            //Attempt to read the packet on the transport
            if ( (await transport.ReadBytesAsync(header, 0, HEADER_LENGTH)) == HEADER_LENGTH )
            {
                // Get the data length
                ushort length = BitConverter.ToUInt16(header, OFFSET_PACKET_LENGTH);

                // Data is variable length which is what defines the command type
                data = new byte[length];
                // The number of bytes read is not checked; a short read leaves trailing zeros that
                // then fail the checksum.
                await transport.ReadBytesAsync(data, 0, length);

                // Checksum
                byte[] check = new byte[1];
                await transport.ReadBytesAsync(check, 0, 1);

                // An empty payload still gives a zero-length array, so Data is never null on
                // success.
                if (length > 0)
                    packetStatus = ValidateCheckSum(header, data, check[0]);
                else
                    packetStatus = ValidateCheckSum(header, check[0]);
            }

            // A short header leaves the status at Unintialised, so it is also thrown as a checksum
            // error.
            if ( packetStatus != PacketStatuses.Good )
                throw new ModuleCommunicationsException(CommandCode.Unknown, $"Checksum error: {packetStatus}", 0, packetStatus);

            return new SerialPacket(header[OFFSET_MODULE_ADDRESS], header[OFFSET_SEQUENCE_NUM], (CommandCode)header[OFFSET_COMMAND], data);
        }
        

        internal static PacketStatuses ValidateCheckSum(byte[] header, byte[] data, byte check)
        {
            // The sum is taken in long and then cut to a byte, so a valid packet sums to 0 mod
            // 256; for example bytes adding up to 0x1F3 need a checksum of 0x0D.
            byte sum = (byte)(header.Sum(x => (long)x) + data.Sum(x => (long)x) + check);

            if (sum != 0)
                return PacketStatuses.ChecksumMismatch;

            return PacketStatuses.Good;
        }

        internal static PacketStatuses ValidateCheckSum(byte[] header, byte check)
        {
            byte sum = (byte)(header.Sum(x => (long)x) + check);

            if( sum != 0 )
                return PacketStatuses.ChecksumMismatch;

            return PacketStatuses.Good;
        }

        internal static PacketStatuses ValidateCheckSum(byte[] packet)
        {
            byte sum = (byte)packet.Sum(x => (long)x);

            if( sum != 0 )
                return PacketStatuses.ChecksumMismatch;

            return PacketStatuses.Good;
        }

        private byte CalculateCheckSum(byte[] data)
        {
            byte sum = (byte)data.Sum(x => (long)x);
            // The two's complement of the sum, so the whole packet adds up to 0 mod 256. When the
            // sum is 0 this gives 0x100, which casts to 0.
            return (byte)(0x100 - sum);
        }

        const int OFFSET_MODULE_ADDRESS = 0;
        const int OFFSET_SEQUENCE_NUM = 1;
        const int OFFSET_COMMAND = 2;
        const int OFFSET_PACKET_LENGTH = 3;
        const int HEADER_LENGTH = 5;
        const int OFFSET_PAYLOAD = 5;
        
        public byte[] ToBytes()
        {
            // Header and check sum is six bytes
            int length = OFFSET_PAYLOAD + 1;
            // With no Data the length field stays zero and the packet is 6 bytes long.
            if (Data != null) 
                length += Data.Length;
            
            var array = new byte[length];

            int i = 0;
            array[i++] = this.Address;
            array[i++] = this.Sequence;
            array[i++] = (byte)this.CommandCode;

            if (Data != null)
            {
                // Only the low 2 bytes of the int length are written, so payloads longer than
                // 65535 bytes do not fit.
                Array.Copy(BitConverter.GetBytes(Data.Length), 0, array, i, 2);
                i += 2;

                if (Data.Length != 0)
                    Array.Copy(Data, 0, array, i, Data.Length);
            }

            // The last byte is still 0 when the sum is taken, so it does not change the result.
            array[array.Length - 1] = CalculateCheckSum(array);

            return array;
        }

        /// <summary>
        /// Command, length and payload only: no address, sequence or checksum.
        /// </summary>
        public byte[] ToPassThroughBytes()
        {
            // two byte payload length
            int length = 3; 
            if (Data != null) 
                length += Data.Length;

            int i = 0;
            var array = new byte[length];
            array[i++] = (byte)this.CommandCode;

            if (Data != null)
            {
                Array.Copy(BitConverter.GetBytes(Data.Length), 0, array, i, 2);
                i += 2;

                if (Data.Length != 0)
                    Array.Copy(Data, 0, array, i, Data.Length);
            }

            return array;
        }
    }
}
