using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    /// <summary>
    /// USB HID transport of an INCA instrument: each write goes out as one fixed-size output report
    /// and reads return input reports. The device is opened by its device path as a file (a hidraw
    /// node); a Windows PnP device id, as the WMI search reports it, is not a path on this machine,
    /// so opening one fails as it would with the instrument unplugged.
    /// </summary>
    public class HIDTransport : ISerialTransport, IDisposable
    {
        public const int ReportLength = 32;

        private FileStream device;

        public string DevicePath { get; }

        public event TransportDisconnectedEventHandler Disconnected;

        /// <summary>
        /// A HID device hands over whole reports, so no byte count is kept waiting.
        /// </summary>
        public int IncomingByteCount => 0;

        public int ReadTimeout { get; set; } = 2000;

        public HIDTransport(string devicePath)
        {
            DevicePath = devicePath;
        }

        public void Open()
        {
            device = new FileStream(DevicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        public bool IsOpen() => device != null;

        public void Close()
        {
            device?.Dispose();
            device = null;
        }

        public void Dispose() => Close();

        public void Flush() => device?.Flush();

        /// <summary>
        /// Reads until length bytes have come; a closed device raises Disconnected. Each read blocks
        /// a thread of its own, so the timeout counts from the read's start even when the thread
        /// pool has no thread free.
        /// </summary>
        public int ReadBytes(byte[] buffer, int offset, int length)
        {
            int total = 0;
            while (total < length)
            {
                var (stream, start, count) = (device, offset + total, length - total);
                var read = Task.Factory.StartNew(() => stream.Read(buffer, start, count), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                if (!read.Wait(ReadTimeout))
                {
                    throw new TimeoutException($"No report from {DevicePath} within {ReadTimeout} ms");
                }
                if (read.Result == 0)
                {
                    Disconnected?.Invoke(this, EventArgs.Empty);
                    break;
                }
                total += read.Result;
            }
            return total;
        }

        /// <summary>
        /// Sends the bytes as one output report, padded with zeros to the report length.
        /// </summary>
        public void WriteBytes(byte[] buffer, int offset, int length)
        {
            var report = new byte[Math.Max(ReportLength, length)];
            Array.Copy(buffer, offset, report, 0, length);
            device.Write(report, 0, report.Length);
            device.Flush();
        }

        public string ReadLine()
        {
            var line = new StringBuilder();
            var one = new byte[1];
            while (ReadBytes(one, 0, 1) == 1 && one[0] != '\n')
            {
                line.Append((char)one[0]);
            }
            return line.ToString().TrimEnd('\r');
        }

        public void Write(string calRequest)
        {
            var bytes = Encoding.ASCII.GetBytes(calRequest);
            WriteBytes(bytes, 0, bytes.Length);
        }
    }
}
