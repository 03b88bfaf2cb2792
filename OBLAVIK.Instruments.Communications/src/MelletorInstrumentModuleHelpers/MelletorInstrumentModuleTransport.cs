/*
 * Makes one module behind an instrument usable as an IModuleTransport by sending each request
 * through the instrument's ModulePassThroughAsync with the module's address. A write stores the
 * whole reply in lastReply and wraps it in readStream. The next ReceiveReplyAsync or
 * ReadBytesAsync reads from that stored reply, so a write must come before each read. Opening,
 * closing and connection state are passed on to the shared instrument, and flushing and read
 * timeouts do nothing.
 */
using System.Threading.Tasks;
using System.IO;
using System;
using OBLAVIK.Melletor.Modules.Communications;
using OBLAVIK.Melletor.Modules.Communications.Commands;
using OBLAVIK.Instruments.Communications;
using Microsoft.Extensions.Logging;


namespace OBLAVIK.Instruments.Communications.MelletorInstrumentModuleHelpers
{
    public class MelletorInstrumentModuleTransport : IModuleTransport
    {
        private ILogger logger;
        private IInstrument instrument;
        private byte moduleAddress;
        private string serialNumber;
        /// <summary>
        /// Reply to the most recent write, or null when that write got none; WriteCommandAsync
        /// clears it before sending.
        /// </summary>
        private byte[] lastReply;
        private CommandCode lastCommandCode;
        /// <summary>
        /// Read source over the last reply; null until a write gets a reply, and replaced by each
        /// later write.
        /// </summary>
        MemoryStream readStream;
        public MelletorInstrumentModuleTransport(ILogger logger, IInstrument instrument, byte moduleAddress, string serialNumber)
        {
            this.logger = logger;
            this.instrument = instrument;
            this.moduleAddress = moduleAddress;
            this.serialNumber = serialNumber;
        }

        public string ConnectionName
        {
            get
            {
                // Formatted as the serial number, " on ", the port, "/" and the module address, so
                // reading it needs instrument Information to be set; the setter discards any
                // value.
                return String.Format("{0} on {1}/{2}", instrument.Information.SerialNumber, instrument.Information.Port, moduleAddress);
            }
            set {}
        }

        /// <summary>
        /// Disconnects the whole instrument rather than only this module, so it also affects other
        /// transports built on the same instrument object.
        /// </summary>
        public void Close()
        {
            instrument.Disconnect();
        }

        public void Flush()
        {
            
        }

        public bool IsOpen()
        {
            return instrument.IsConnected;
        }

        /// <summary>
        /// Opening connects nothing; it only throws when no instrument was given.
        /// </summary>
        public void Open()
        {
            if(instrument == null)
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Reads from the reply of the last write, so it needs a prior write that got a reply,
        /// because readStream is only created then.
        /// </summary>
        public Task<int> ReadBytesAsync(byte[] buffer, int offset, int length)
        {
            return readStream.ReadAsync(buffer, offset, length);
        }

        /// <summary>
        /// Sends the buffer through pass-through and makes its reply the new read source;
        /// lastCommandCode is left unchanged.
        /// </summary>
        public async Task WriteBytes(byte[] buffer, int offset, int length)
        {
            lastReply = await instrument.ModulePassThroughAsync(moduleAddress, buffer);
            readStream = new MemoryStream(lastReply);
        }

        public async Task WriteCommandAsync(ModuleCommand command)
        {
            lastReply = null;
            // The packet is one code byte, a two-byte payload length and then the payload; e.g. a
            // 5-byte payload gives 8 bytes: the code, 0x05, 0x00 on a little-endian host, then the
            // payload.
            int PACKET_HEADER_BYTES = 3;
            ushort payloadLength = (ushort)(command.Payload == null ? 0 : command.Payload.Length);
            byte[] data = new byte[PACKET_HEADER_BYTES + payloadLength];

            data[0] = (byte)command.Code;
            // BitConverter writes the length in the host's byte order.
            Array.Copy(BitConverter.GetBytes(payloadLength), 0, data, 1, 2);

            if (command.Payload != null)
            {
                Array.Copy(command.Payload, 0, data, 3, command.Payload.Length);
            }
            logger.LogDebug(String.Format("\n\nWriteCommand {0} TO {1} START:", command.Code, moduleAddress));

            // The previous reply stream is dropped before sending, so a write that gets no reply
            // leaves nothing readable from an earlier exchange.
            if (readStream != null)
            {
                readStream.Dispose();
                readStream = null;
            }

            lastReply = await instrument.ModulePassThroughAsync(moduleAddress, data);
            // Records the code so that ReceiveReplyAsync can label the reply, or the no-reply
            // error, with it.
            lastCommandCode = command.Code;
            if (lastReply == null)
                logger.LogDebug(String.Format("WriteCommand {0} TO {1} NO REPLY", lastCommandCode, moduleAddress));
            else
            {
                logger.LogDebug(String.Format("WriteCommand {0}. TO {1} reply={2}", lastCommandCode, moduleAddress, lastReply.Length));
                readStream = new MemoryStream(lastReply);
            }
        }

        public Task<ModuleReply> ReceiveReplyAsync()
        {
            // Returns the reply stored by the last WriteCommandAsync instead of waiting for new
            // data; a missing reply surfaces as a ReceiveTimeout exception when the task is
            // awaited.
            return Task<ModuleReply>.Run(
                () => {
                    var commandCode = lastCommandCode;
                    if (lastReply != null)
                    {
                        logger.LogDebug(String.Format("ReceiveReplyAsync {0}. reply={1}", lastCommandCode, lastReply.Length));
                    }

                    if (lastReply == null)
                    {
                        throw new ModuleCommunicationsException(lastCommandCode, "No reply", 0, PacketStatuses.ReceiveTimeout);
                    }
                    return new ModuleReply()
                    {
                        Code = commandCode,
                        Payload = lastReply
                    };
                });
        }

        /// <summary>
        /// Ignores the requested timeout and always returns 0.
        /// </summary>
        public int SetReadTimeout(int timeoutMS)
        {
            return 0;
        }
    }
}
