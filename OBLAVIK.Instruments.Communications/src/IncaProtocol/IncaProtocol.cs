/*
 * Runs request and response exchanges with the INCA over a serial transport. ExecuteCommand splits
 * a command into packets, writes each one, then reads and acknowledges the reply. It keeps reading
 * and acknowledging until a packet ends with EOT, and the collected replies form the returned
 * response. A semaphore lets only one exchange run at a time. The transport must already be open,
 * for example through Connect, or ExecuteCommand throws.
 */
using System.Linq;
using System.Threading;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class IncaProtocol : IIncaProtocol
    {
        private readonly SemaphoreSlim commandLock = new SemaphoreSlim(1, 1);
        ISerialTransport transport;

        public IncaProtocol(ISerialTransport transport)
        {
            this.transport = transport;
        }

        /// <summary>
        /// Opens the transport if needed and flushes it. Returns true whenever no exception is
        /// raised.
        /// </summary>
        public bool Connect()
        {
            if (!this.transport.IsOpen())
            {
                this.transport.Open();
            }

            this.transport.Flush();
            return true;
        }

        public void Disconnect()
        {
            this.transport.Close();
        }

        public INCAResponse ExecuteCommand(CommandCode code, byte[] payload)
        {
            // The lock is released in the finally block, so an exception still frees it for the
            // next command.
            this.commandLock.Wait();

            try
            {
                INCAResponse x = new INCAResponse();

                if (this.transport == null || !this.transport.IsOpen())
                {
                    throw new IncaCommunicationsException("Not connected to the INCA");
                }

                Packet ack = new Packet();
                ack.CommandCode = CommandCode.ACK;
                ack.EOPMarker = Packet.PacketMarker.ETX;

                Packet nak = new Packet();
                nak.CommandCode = CommandCode.NAK;
                nak.EOPMarker = Packet.PacketMarker.ETX;

                Packetiser tx = new Packetiser(code, payload);
                Packetiser rx = new Packetiser();
                Packet pTemp = null;

                foreach (Packet p in tx.Packets)
                {
                    Write(p.ToArray());
                    // A NAK reply causes the packet to be resent and read again up to three more
                    // times before moving on.
                    int numRetries = 3;

                    Packet res;
                    // Three NAKs followed by a fourth give four reads and three resends;
                    // numRetries ends at -1 and x.Success stays false.
                    do
                    {
                        // pTemp keeps the latest reply so the code after the loop can see its end
                        // marker.
                        res = pTemp = new Packet(Read());
                        if (!res.IsCheckSumValid)
                        {
                            throw new IncaCommunicationsException("Checksum error");
                        }

                        if (res.CommandCode == CommandCode.NAK)
                        {
                            x.Success = false;
                            if (numRetries > 0)
                            {
                                Write(p.ToArray());
                            }

                            if (res.Payload[0] == 0x46)
                            {
                            }
                        }
                        else
                        {
                            x.Success = true;
                        }

                        if (x.Success)
                        {
                            break;
                        }
                    }
                    while (numRetries-- > 0);

                    // A packet still NAKed after the retries is neither stored nor acknowledged,
                    // and the loop moves on to the next packet.
                    if (x.Success)
                    {
                        rx.Packets.Add(res);
                        Write(ack.ToArray());
                    }
                }

                // pTemp is null if the Packetiser produced no packets, so at least one packet is
                // needed here. When the last reply already ends with EOT, one more read is taken
                // and discarded.
                if (pTemp.EOPMarker == Packet.PacketMarker.EOT)
                {
                    Read();
                }

                // Otherwise keeps reading until an EOT packet arrives, storing and acknowledging
                // each packet. A bad checksum aborts the exchange.
                while (pTemp.EOPMarker != Packet.PacketMarker.EOT)
                {
                    pTemp = new Packet(Read());
                    if (!pTemp.IsCheckSumValid)
                    {
                        throw new IncaCommunicationsException("Checksum error");
                    }

                    rx.Packets.Add(pTemp);
                    Write(ack.ToArray());
                }

                if (rx.Packets.Count > 0)
                {
                    // The response code comes from the last packet received, and rx.ToArray builds
                    // the payload from all the collected packets.
                    x.ResponseCode = rx.Packets.Last().CommandCode;
                    x.Payload = rx.ToArray();
                }

                return x;
            }
            finally
            {
                this.commandLock.Release();
            }
        }

        private void Write(byte[] data)
        {
            this.transport.WriteBytes(data, 0, data.Length);
        }

        private byte[] Read()
        {
            // Each read fills a fixed 32-byte buffer, and the whole buffer goes to Packet whatever
            // count ReadBytes returns. Only a count of zero is treated as a failure.
            byte[] x = new byte[32];
            if (this.transport.ReadBytes(x, 0, 32) == 0)
            {
                throw new IncaCommunicationsException("no data read");
            }

            return x;
        }
    }
}
