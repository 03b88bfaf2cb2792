using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OBLAVIK.Melletor.Modules.Communications;

namespace Modules.Tests
{
    /// <summary>
    /// A pty pair made by socat: the stand-in module answers on one end (ModulePort), the code
    /// under test opens the other (HostPort).
    /// </summary>
    sealed class ModuleRig : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "modules-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly Task standIn;
        private ModuleCommands module;

        public string HostPort => Path.Combine(this.folder, "host");
        public string ModulePort => Path.Combine(this.folder, "module");

        public ModuleRig(bool startStandIn = true)
        {
            Directory.CreateDirectory(this.folder);
            this.socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={this.ModulePort} pty,raw,echo=0,link={this.HostPort}"));
            // Waits up to 50 × 100 ms = 5 s for socat to create both links, and carries on even if
            // they never appear.
            for (int i = 0; i < 50 && !(File.Exists(this.ModulePort) && File.Exists(this.HostPort)); i++)
                Thread.Sleep(100);
            // With false, nothing answers on ModulePort.
            if (startStandIn)
                this.standIn = new ModuleStandIn.ModuleStandIn(this.ModulePort).RunAsync(this.stop.Token);
        }

        /// <summary>
        /// Opens the host end as the program does, at the modules' 57600 baud.
        /// </summary>
        public ModuleCommands Connect()
        {
            var transport = new SerialModuleTransport(null, this.HostPort, 57600);
            transport.Open();
            return this.module = new ModuleCommands(transport);
        }

        public void Dispose()
        {
            try
            {
                this.module?.Close();
                this.stop.Cancel();
                this.standIn?.Wait(5000);
            }
            finally
            {
                // Runs even if closing or waiting throws, so socat is always killed and the folder
                // removed.
                this.socat.Kill();
                this.socat.WaitForExit();
                Directory.Delete(this.folder, true);
            }
        }
    }
}
