/*
 * Sends commands over a caller-supplied stream and reads replies from that same stream, logging
 * traffic at trace and debug levels. SendAsync writes each command's serialized bytes. The
 * ReceiveAsync overloads hand the stream to MelletorReply for parsing. The instance owns the
 * stream: Dispose closes and disposes it, then sets the field to null, so sends and receives
 * belong before disposal.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public class MelletorProtocol : IDisposable
    {
        private Stream connection;
        private readonly ILogger<MelletorProtocol> logger;
        private bool disposed;

        /// <summary>
        /// The stream is stored as given, without a null check, and is disposed along with this
        /// instance.
        /// </summary>
        public MelletorProtocol(Stream stream, ILoggerFactory loggerFactory)
        {
            connection = stream;
            logger = loggerFactory.CreateLogger<MelletorProtocol>();
        }

        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);

            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag turns repeated calls into no-ops; the stream is disposed whether or
        /// not disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources that may hold
                    // unmanaged resources.
                    connection.Close();
                }

                // Dispose unmanaged resources here.
                connection.Dispose();
                connection = null;

                disposed = true;
            }
        }

        public async Task SendAsync(MelletorCommand command)
        {
            var commandBytes = command.ToBytes();

            logger.LogTrace($"Send ID:{command.CommandId} length:{commandBytes.Length}");
            // The hex dump is built only when trace is enabled; for example, bytes 0x01 and 0xAB
            // produce "01 ab ".
            if (logger.IsEnabled(LogLevel.Trace))
            {
                var trace = new StringBuilder();
                foreach (var commandByte in commandBytes)
                {
                    trace.Append($"{commandByte:x2} ");
                }

                logger.LogTrace($"Send ID:{command.CommandId} data:{trace}");
            }

            // The whole serialized command goes out in one write, and no flush is issued here.
            await connection.WriteAsync(commandBytes, 0, commandBytes.Length);
        }

        public async Task<MelletorReply> ReceiveAsync()
        {
            logger.LogDebug("Waiting for reply");
            // Passes null as the query identifier, where the overload below passes the caller's
            // value.
            var reply = await MelletorReply.CreateFromStreamAsync(connection, null);

            logger.LogDebug($"Replied received: Status: {reply.Status} {reply.Properties.Count} properties");
            if (logger.IsEnabled(LogLevel.Debug) || logger.IsEnabled(LogLevel.Trace))
            {
                foreach (var data in reply.Properties)
                {
                    logger.LogDebug($"{data.Name}: {data.DataType} = {data.Value}");
                }
            }

            return reply;
        }

        /// <summary>
        /// Unlike the parameterless overload, this one and the next log nothing.
        /// </summary>
        public async Task<MelletorReply> ReceiveAsync(int queryIdentifier)
        {
            return await MelletorReply.CreateFromStreamAsync(connection, queryIdentifier);
        }

        public async Task<MelletorReply> ReceiveAsync(System.Collections.Generic.IList<MelletorPropertyType> properties, ushort recordSize)
        {
            return await MelletorReply.CreateFromStreamAsync(connection, properties, recordSize);
        }
    }
}
