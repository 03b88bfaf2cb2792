/*
 * Gives client tests a real HTTP endpoint on a free loopback port. The constructor starts an
 * HttpListener and a background loop. A test sets Status and Body before calling, and reads
 * LastPath, LastBody and LastFunctionKey after the call returns. Dispose closes the listener,
 * which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Data.Tests
{
    // A loopback HTTP server standing for the management and update servers: it answers every
    // request with the status and body given, and keeps the last request's path and body.
    public sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string Url { get; }
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public string Body { get; set; } = "";
        public string LastPath { get; private set; }
        public string LastBody { get; private set; }
        public string LastFunctionKey { get; private set; }

        public LoopbackServer()
        {
            // Port 0 lets the operating system pick a free port. The socket is stopped at once so
            // that HttpListener can bind the same port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // The listener has already started, so requests that arrive before Serve first awaits
            // are queued, not refused.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, and the loop then ends quietly
                // instead of faulting the task.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Each request overwrites these values, so only the most recent request is kept.
                LastPath = context.Request.Url.PathAndQuery;
                LastFunctionKey = context.Request.Headers["x-functions-key"];
                using (var reader = new StreamReader(context.Request.InputStream))
                    LastBody = await reader.ReadToEndAsync();
                // The status is set before the body is written, because the headers go out with
                // the first write.
                context.Response.StatusCode = (int)Status;
                var bytes = Encoding.UTF8.GetBytes(Body);
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
