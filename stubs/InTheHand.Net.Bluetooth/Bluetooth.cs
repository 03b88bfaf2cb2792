// Stand-in for the 32feet.NET Bluetooth package (InTheHand.Net.Bluetooth / InTheHand.Net.Sockets),
// which no registry here serves. A plain device host: this machine has no Bluetooth radio, so a
// search finds no device and a connection attempt fails as it would with the radio switched off.
// Only the members that 004 calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    /// <summary>A 48-bit Bluetooth device address; with no radio, none is ever found.</summary>
    public sealed class BluetoothAddress
    {
    }

    /// <summary>Service class ids.</summary>
    public static class BluetoothService
    {
        /// <summary>The Serial Port Profile (SPP) service class.</summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    using InTheHand.Net.Bluetooth;

    /// <summary>A device seen by a search.</summary>
    public class BluetoothDeviceInfo
    {
        public BluetoothAddress DeviceAddress { get; }

        public string DeviceName { get; }
    }

    /// <summary>RFCOMM client on the local radio; there is none on this host.</summary>
    public class BluetoothClient : IDisposable
    {
        public bool Connected
        {
            get { return false; }
        }

        public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices()
        {
            return Array.Empty<BluetoothDeviceInfo>();
        }

        public void Connect(BluetoothAddress address, Guid service)
        {
            throw new SocketException((int)SocketError.NetworkDown);
        }

        public Stream GetStream()
        {
            throw new InvalidOperationException("Not connected.");
        }

        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }
    }
}
