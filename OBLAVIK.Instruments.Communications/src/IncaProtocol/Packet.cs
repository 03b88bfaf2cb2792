/*
 * Models one framed packet and converts it to and from bytes laid out as start marker, command
 * code, payload length, payload, checksum and end marker. The byte constructor parses and checks a
 * received frame. ToArray writes the same layout back out and always starts with SOH. The Payload
 * setter keeps the stored checksum in step with the payload, while parsing reads the checksum from
 * the frame so that IsCheckSumValid can compare the two.
 */
using System;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class Packet
    {
        public enum PacketMarker: byte
        {
            SOH = 0x01,
            ETX = 0x03,
            EOT = 0x04,
        }

        /// <summary>
        /// The five bytes in a frame besides the payload: SOH, command code, length, checksum and
        /// end marker.
        /// </summary>
        public const byte PACKET_OVERHEAD = 5;

        /// <summary>
        /// Upper bound on the whole frame length, shared by all packets. The static constructor
        /// sets it to 16, which leaves room for at most 11 payload bytes.
        /// </summary>
        public static ushort MaxPacketSize { get; set; }

        public CommandCode CommandCode { get; set; }
        private byte[] _payload;
        
        public byte[] Payload 
        {
            get
            {
                return _payload;
            }
            set
            {
                _payload = value;
                // Setting the payload recomputes the stored checksum, so a packet built for
                // sending carries a matching checksum.
                DataCheckSum = CalculatedChecksum;
            }
        }
        public byte PayloadSize 
        {
            get
            {
                if (Payload == null)
                {
                    return 0;
                }
                else
                {
                    return (byte)Payload.Length;
                }
            }
        }
        /// <summary>
        /// Sum of the payload bytes, wrapping modulo 256, so 0xF0 + 0x20 gives 0x10. A null payload
        /// gives zero.
        /// </summary>
        public byte CalculatedChecksum 
        {
            get
            {
                byte chkSum = 0;
                if (Payload != null)
                {
                    foreach (byte payloadByte in Payload)
                    {
                        chkSum += payloadByte;
                    }
                }
                return chkSum;
            }
        }
        public byte DataCheckSum { get; set; }
        public bool IsCheckSumValid
        {
            get
            {
                return DataCheckSum == CalculatedChecksum;
            }
        }
        public PacketMarker EOPMarker { get; set; }
        static Packet() 
        {
            // Set the default value
            MaxPacketSize = 16;
        }

        public Packet()
        {

        }

        /// <summary>
        /// Frames shorter than PACKET_OVERHEAD are not parsed and leave every property at its
        /// default. Byte 0 is not checked.
        /// </summary>
        public Packet( byte[] raw)
        {
            // Verify packet size.
            if (raw.Length >= PACKET_OVERHEAD)
            {
                // Rejects a length byte larger than the payload room, which is 11 with the default
                // size of 16.
                if (raw[2] > MaxPacketSize - PACKET_OVERHEAD)
                {
                    throw new IncaCommunicationsException("Invalid payload indicator");
                }

                if (!Enum.IsDefined(typeof(CommandCode), raw[1]))
                {
                    throw new IncaCommunicationsException("Invalid CommandCode received");
                }
                this.CommandCode = (CommandCode)raw[1];

                // Extract the payload
                if (raw[2] != 0)
                {
                    _payload = new byte[raw[2]];
                    Array.Copy(raw, 3, _payload, 0, (int)raw[2]);
                }
                // Extract Data Checksum
                DataCheckSum = raw[3 + PayloadSize];
                if (!Enum.IsDefined(typeof(PacketMarker), raw[4 + PayloadSize]))
                {
                    throw new IncaCommunicationsException("Invalid EndOfPacket marker received");
                }
                EOPMarker = (PacketMarker)raw[4 + PayloadSize];
            }
        }

        public byte[] ToArray()
        {
            // The frame length is the payload length plus the five fixed bytes.
            byte[] buffer = new byte[PayloadSize + PACKET_OVERHEAD];
            buffer[0] = (byte)PacketMarker.SOH;
            buffer[1] = (byte)this.CommandCode;
            buffer[2] = this.PayloadSize;
            if( Payload != null)
            {
                Array.Copy(Payload, 0, buffer, 3, PayloadSize);
            }
            buffer[3 + PayloadSize] = DataCheckSum;
            buffer[4 + PayloadSize] = (byte)EOPMarker;

            return buffer;
        }
    }
}
