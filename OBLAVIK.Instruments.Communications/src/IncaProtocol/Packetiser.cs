/*
 * Splits an outgoing command payload into Packet frames and joins the payloads of packets back
 * together. Each frame holds at most MaxPacketSize minus PACKET_OVERHEAD payload bytes, and all
 * frames share one command code. The final frame is marked EOT, while earlier frames carry ETX.
 * The parameterless constructor leaves the list empty. Packets returns the list itself, so packets
 * added to it are what ToArray joins.
 */
using System.Collections.Generic;
using System.Linq;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    internal class Packetiser
    {
        List<Packet> _packets = new List<Packet>();

        internal Packetiser()
        {

        }

        internal Packetiser( CommandCode code, byte[] payload)
        {
            //Clear Packets
            _packets.Clear();
            // Get the payload size
            if( payload == null)
            {
                // A null payload still produces one EOT packet with no payload and a checksum of
                // zero.
                Packet first = new Packet();
                first.CommandCode = code;
                first.EOPMarker = Packet.PacketMarker.EOT;

                _packets.Add(first);
            }
            else
            {
                // With MaxPacketSize 16, each packet carries 11 bytes. A 25-byte payload therefore
                // gives two full packets and a final packet of 3 bytes.
                ushort payloadSize = (ushort)(Packet.MaxPacketSize - Packet.PACKET_OVERHEAD);
                ushort packetCount = (ushort)(payload.Length / payloadSize);
                ushort finalPacketPayloadSize = (ushort)(payload.Length % payloadSize);

                for (ushort ix = 0; ix < packetCount; ix++)
                {
                    byte[] currentPayload = new byte[payloadSize];
                    System.Array.Copy(payload, ix * payloadSize, currentPayload, 0, payloadSize);
                    Packet current = new Packet();
                    // The payload is assigned through the setter, so each packet's checksum is
                    // computed from its own slice.
                    current.Payload = currentPayload;
                    current.CommandCode = code;
                    current.EOPMarker = Packet.PacketMarker.ETX;

                    _packets.Add(current);
                }

                // This is skipped when the payload divides evenly, so a 22-byte payload ends on
                // the second full packet.
                if (finalPacketPayloadSize != 0)
                {
                    // Final packet overhead
                    byte[] finalPayload = new byte[finalPacketPayloadSize];
                    System.Array.Copy(payload, packetCount * payloadSize, finalPayload, 0, finalPacketPayloadSize);
                    Packet final = new Packet();
                    final.Payload = finalPayload;
                    final.CommandCode = code;
                    final.EOPMarker = Packet.PacketMarker.ETX;
                    _packets.Add(final);
                }
                // Changing the marker on whichever packet is last covers both the case that ends
                // on a full packet and the case that ends on a remainder.
                _packets.Last().EOPMarker = Packet.PacketMarker.EOT;
            }
        }

        internal List<Packet> Packets
        {
            get
            {
                return _packets;
            }
        }

        internal byte[] ToArray()
        {
            List<byte> data = new List<byte>();
            foreach( var packet in this.Packets)
            {
                // Packets without a payload add nothing, so the result is the joined payloads with
                // all framing removed.
                if (packet.Payload != null)
                {
                    data.AddRange(packet.Payload);
                }
            }
            return data.ToArray();
        }
    }
}
