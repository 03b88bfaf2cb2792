// Stand-in for the software management server, an outside server that can't be had here: a
// loopback HTTP listener taking what 006's OBLAVIKSoftwareManagementClient.RegisterInstallationAsync
// sends (POST api/Installation/Register, header x-functions-key, a RegistrationInformation as JSON).
// It keeps each registration by installation and answers 0, which the client counts as registered.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OBLAVIK.Software.Management.Data;

namespace Stubs.SoftwareManagementServer
{
    public class ManagementServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string key;

        public ConcurrentDictionary<Guid, RegistrationInformation> Installations { get; } = new();

        /// <param name="url">Prefix to listen on, such as http://127.0.0.1:17180/</param>
        /// <param name="key">The function key a caller must send</param>
        public ManagementServer(string url, string key)
        {
            this.key = key;
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var request = context.Request;
                var response = context.Response;
                string answer = "";
                if (request.Headers["x-functions-key"] != key)
                {
                    response.StatusCode = 401;
                    answer = "Unknown function key";
                }
                else if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/Installation/Register")
                {
                    response.StatusCode = 404;
                }
                else
                {
                    using var reader = new StreamReader(request.InputStream);
                    var registration = JsonConvert.DeserializeObject<RegistrationInformation>(await reader.ReadToEndAsync());
                    if (registration == null || registration.InstallationId == Guid.Empty || string.IsNullOrEmpty(registration.ApplicationId))
                    {
                        response.StatusCode = 400;
                        answer = "Registration needs an installation and an application";
                    }
                    else
                    {
                        Installations[registration.InstallationId] = registration;
                        Console.WriteLine($"Registered {registration.ApplicationId} {registration.InstallationId} ({registration.ComputerInfo?.ComputerName}, {registration.Version})");
                        answer = "0";
                    }
                }
                var body = Encoding.UTF8.GetBytes(answer);
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(body);
                response.Close();
            }
        }

        public void Dispose() => listener.Close();

        /// <summary>Runs the stand-in: arguments are the prefix and the function key.</summary>
        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:17180/";
            using var server = new ManagementServer(url, args.Length > 1 ? args[1] : "stand-in-key");
            Console.WriteLine("Software management stand-in listening on " + url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
