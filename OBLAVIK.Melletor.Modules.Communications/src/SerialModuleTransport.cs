/*
 * Sends module commands and reads replies over a serial port. Open must run before any read or
 * write: it builds the port at 8N1 with RTS and DTR raised and fixed timeouts, and Close releases
 * it. WriteCommandAsync frames each command with the current Address and a running sequence number
 * through SerialPacket. ReceiveReplyAsync lets SerialPacket.ReadAsync pull bytes back through
 * ReadBytesAsync. A break seen by the pin-change handler sets a flag that makes the next read drop
 * the first byte.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using OBLAVIK.Melletor.Modules.Communications.Commands;


namespace OBLAVIK.Melletor.Modules.Communications
{
    public class SerialModuleTransport : IModuleTransport
    {
        /// <summary>
        /// Written into each outgoing header, so a change applies from the next WriteCommandAsync.
        /// </summary>
        public byte Address { get; set; }

        public string portName;

        private SerialPort serialPort;

        private int baudRate;

        /// <summary>
        /// The setter discards values, so the name always comes from portName.
        /// </summary>
        public string ConnectionName 
        { 
            get
            {
                return this.portName;
            }
            set
            {
            }
        }
        public SerialPort SerialPort
        {
            get
            {
                return this.serialPort;
            }
            private set
            {
                this.serialPort = value;
            }
        }

        /// <summary>
        /// This is a flag that is set when the serial port hits a break 
        /// condition, which indicates the Autobaud support may be needed
        /// </summary>
        bool synbreaker;

        /// <summary>
        /// This is the start of a packet counter 
        /// </summary>
        byte CurrentSequence;
        private ILogger logger;

        /// <summary>
        /// Address starts at the moduleAddress argument (0 by default) and can be changed through
        /// the property.
        /// </summary>
        public SerialModuleTransport(ILogger logger, string port, int baudRate, byte moduleAddress = 0x00)
        {
            this.portName = port;
            this.baudRate = baudRate;
            this.Address = moduleAddress;
            this.logger = logger;
        }

        /// <summary>
        /// Does nothing when no port is held. Otherwise it closes, disposes and clears the port, so
        /// IsOpen reports false and Open builds a fresh one.
        /// </summary>
        public void Close()
        {
            if (this.serialPort != null)
            {
                this.serialPort.Close();
                this.serialPort.Dispose();

                this.serialPort = null;
            }
        }

        public bool IsOpen()
        {
            if (this.serialPort == null)
                return false;

            return this.serialPort.IsOpen;
        }

        /// <summary>
        /// Nothing in this class clears it, so every WriteBytes call sends the 0x55 byte before its
        /// payload.
        /// </summary>
        bool IsAutoBaudByteNeeded = true;
        readonly byte[] autoBaudByte = new byte[] { 0x55 };

        public void Open()
        {
            // An open port is closed and disposed first, so calling Open again replaces the
            // instance.
            if( this.serialPort != null && this.serialPort.IsOpen )
            {
                this.serialPort.Close();
                this.serialPort.Dispose();
                this.serialPort = null;
            }

            this.serialPort = new SerialPort(this.portName, this.baudRate, Parity.None, 8, StopBits.One);
            this.serialPort.PinChanged += this.SerialPinChanged;
            this.serialPort.Handshake = Handshake.None;
            this.serialPort.RtsEnable = true;
            this.serialPort.DtrEnable = true;

            // Both values are in milliseconds. A Read waiting past 1800 ms throws
            // TimeoutException, which ReceiveReplyAsync turns into ReceiveTimeout.
            this.serialPort.WriteTimeout = 2000;
            
            this.serialPort.ReadTimeout = 1800;
            this.serialPort.Open();
        }


        /// <summary>
        /// Runs on the port's event thread. Only a break sets synbreaker, and the next
        /// ReadBytesAsync consumes and clears it.
        /// </summary>
        private void SerialPinChanged(object sender, SerialPinChangedEventArgs e)
        {
            if (e.EventType.HasFlag(SerialPinChange.Break))
            {
                this.synbreaker = true;
            }
        }

        /// <summary>
        /// Loops on Read until length bytes have arrived; a stalled line throws on timeout instead
        /// of returning. It returns the next free offset, which equals the byte count only when the
        /// caller passes offset 0.
        /// </summary>
        public Task<int> ReadBytesAsync(byte[] buffer, int offset, int length)
        {
            return Task.Run(() =>
            {
                int initial = length;

                int bytes = 0;
                this.logger?.Log(LogLevel.Trace, 1, $"Initial ToRead: {this.serialPort.BytesToRead}, {offset}, {length}, {buffer.Length}");
                while (length > 0 && (bytes = this.serialPort.Read(buffer, offset, length)) > 0)
                {
                    // keep reading if we have not recieved the expected number of bytes
                    // until either a) we have received all of them or b) the port times out
                    offset += bytes;
                    length -= bytes;

                    this.logger?.Log(LogLevel.Trace, 1, $"Pass: {offset}, {length}");
                }

                // After a break, the first buffered byte is treated as noise, and the rest shift
                // left by one. For example, 5 bytes read leaves 4 at indexes 0-3 and offset 4.
                // Bytes already waiting are then read to top up toward the requested length.
                if (this.synbreaker)
                {
                    offset--;
                    Array.Copy(buffer, 1, buffer, 0, offset);
                    this.synbreaker = false;
                    this.logger?.Log(LogLevel.Trace, 1, $"Second ToRead: {this.serialPort.BytesToRead}, {buffer.Length}, {offset} ");
                    if (this.serialPort.BytesToRead > 0)
                    {
                        bytes = this.serialPort.Read(buffer, offset, initial - offset);
                        offset += bytes;
                        this.logger?.Log(LogLevel.Trace, 1, $"Read: {buffer.Length}, {offset}");
                    }
                }

                // if debugging enabled output the data read as a string
                if (this.logger != null)
                {
                    StringBuilder sb = new StringBuilder();

                    sb.Append("RX: ");
                    int i = 0;
                    // Dumps the whole buffer, not just the bytes read, and starts a new line every
                    // 16 bytes.
                    foreach (byte b in buffer)
                    {
                        sb.Append(string.Format(" {0:x2}", b));

                        i++;
                        if (i == 16)
                        {
                            i = 0;
                            sb.Append("\n\u00A0\u00A0\u00A0 ");
                        }
                    }

                    this.logger?.Log(LogLevel.Trace, 1, sb.ToString());
                }

                return offset;
            });
        }

        public Task WriteBytes(byte[] buffer, int offset, int length)
        {
            // Runs on the thread pool, and the trace covers the whole buffer regardless of offset
            // and length.
            return Task.Run(() =>
            {
                if (this.logger != null)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("TX: ");
                    foreach (byte b in buffer)
                    {
                        sb.Append(string.Format(" {0:x2}", b));
                    }
                    this.logger?.Log(LogLevel.Trace, 1, sb.ToString() + Environment.NewLine);
                }

                this.logger?.Log(LogLevel.Trace, 1, this.serialPort.BreakState.ToString() + Environment.NewLine);
                if (this.IsAutoBaudByteNeeded)
                {
                    this.SendAutoSync();
                }

                this.serialPort.Write(buffer, offset, length);
            });
        }

        public Task WriteCommandAsync(ModuleCommand command)
        {
            // Each call consumes one sequence number, and the byte counter wraps after 255 in an
            // unchecked context.
            byte[] request = SerialPacket.Create(this.Address, this.NextSequence(), command.Code, command.Payload).ToBytes();
            return this.WriteBytes(request, 0, request.Length);
        }

        public async Task<ModuleReply> ReceiveReplyAsync()
        {
            ModuleReply response = new ModuleReply();

            CommandCode commandCode = CommandCode.Unknown;
            // SerialPacket failures are rewrapped with code Unknown and error code 0. Port
            // timeouts become ReceiveTimeout; anything else, including a checksum exception,
            // becomes ReceiveError with the original as the inner exception.
            try
            {
                SerialPacket serialResponse = await SerialPacket.ReadAsync(this);

                response.Code = serialResponse.CommandCode;
                response.Payload = serialResponse.Data;
            }
            catch (TimeoutException)
            {
                throw new ModuleCommunicationsException(commandCode, $"Read timeout", 0, PacketStatuses.ReceiveTimeout);
            }
            catch (Exception e)
            {
                throw new ModuleCommunicationsException(commandCode, $"Receive error: {e.Message}", 0, PacketStatuses.ReceiveError, e);
            }

            return response;
        }

        /// <summary>
        /// Returns the current value, then advances it, so the first packet after construction
        /// carries sequence 0.
        /// </summary>
        private byte NextSequence()
        {
            byte sequence = this.CurrentSequence;
            this.CurrentSequence++;
            return sequence;
        }

        public void Flush()
        {
            // Drops unread input and unsent output, and needs an open port.
            this.serialPort.DiscardInBuffer();
            this.serialPort.DiscardOutBuffer();
        }

        public void SendAutoSync()
        {
            // Writes straight to the port, bypassing WriteBytes and its trace logging.
            serialPort.Write(this.autoBaudByte, 0, 1);
        }

        /// <summary>
        /// Set the read timeout of the serial port to a new value
        /// </summary>
        public int SetReadTimeout(int timeoutMS)
        {
            // Returns the old timeout so a caller can restore it after a longer or shorter wait.
            var previous = this.serialPort.ReadTimeout;
            this.serialPort.ReadTimeout = timeoutMS;
            return previous;
        }
    }
}
