using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using OBLAVIK.Instruments.Communications.MelletorProtocol;

namespace Instruments.Tests
{
    /// <summary>
    /// The instrument's end of a loopback TCP connection: reads the commands the library sends,
    /// with 005's property decoding, and answers with 005's MelletorReply.
    /// </summary>
    internal sealed class MelletorPeer : IDisposable
    {
        private readonly TcpListener listener;
        private TcpClient peer;
        private NetworkStream stream;

        public TcpClient Client { get; private set; }

        private MelletorPeer()
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
        }

        public static async Task<MelletorPeer> StartAsync()
        {
            var p = new MelletorPeer();
            p.listener.Start();
            p.Client = new TcpClient();
            var accept = p.listener.AcceptTcpClientAsync();
            await p.Client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)p.listener.LocalEndpoint).Port);
            p.peer = await accept;
            p.stream = p.peer.GetStream();
            return p;
        }

        /// <summary>Reads one command: [id][length LE16][count][properties].</summary>
        public async Task<(byte[] Raw, byte Id, List<MelletorPropertyValue> Properties)> ReadCommandAsync()
        {
            var header = await ReadAsync(3);
            var body = await ReadAsync(header[1] | (header[2] << 8));
            var br = new BinaryReader(new MemoryStream(body));
            var properties = new List<MelletorPropertyValue>();
            for (int count = br.ReadByte(); count > 0; count--)
                properties.Add(MelletorPropertyValue.Create(br));
            return (header.Concat(body).ToArray(), header[0], properties);
        }

        public void Reply(byte commandId, byte status, params MelletorPropertyValue[] properties)
        {
            new MelletorReply(commandId, status) { Properties = properties.ToList() }.WriteToStream(stream);
        }

        private async Task<byte[]> ReadAsync(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            peer?.Dispose();
            Client?.Dispose();
            listener.Stop();
        }
    }
}
