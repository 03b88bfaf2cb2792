using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Instruments.Tests
{
    /// <summary>
    /// A pty pair made by socat: the code under test opens Host, the test's instrument end
    /// answers on Device.
    /// </summary>
    internal sealed class PtyPair : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "instruments-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;

        public string Host => Path.Combine(folder, "host");
        public FileStream Device { get; }

        public PtyPair()
        {
            Directory.CreateDirectory(folder);
            var device = Path.Combine(folder, "device");
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={device} pty,raw,echo=0,link={Host}"));
            for (int i = 0; i < 50 && !(File.Exists(device) && File.Exists(Host)); i++)
                Thread.Sleep(100);
            Device = new FileStream(device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        public byte[] Read(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                // On a thread of its own: a read queued to a busy thread pool may start after the timeout.
                var start = read;
                var n = Task.Factory.StartNew(() => Device.Read(buffer, start, count - start), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                if (!n.Wait(5000) || n.Result == 0)
                    throw new TimeoutException($"{read} of {count} bytes came");
                read += n.Result;
            }
            return buffer;
        }

        public void Write(byte[] bytes)
        {
            Device.Write(bytes, 0, bytes.Length);
            Device.Flush();
        }

        public void Dispose()
        {
            Device.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
