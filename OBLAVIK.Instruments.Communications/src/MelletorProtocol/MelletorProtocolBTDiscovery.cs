namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Threading;
    using System.Threading.Tasks;
    using Data;
    using InTheHand.Net.Sockets;
    using InTheHand.Net.Bluetooth;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Provides discovery using the Melletor protocol.
    /// </summary>
    public class MelletorProtocolBTDiscovery : IProtocolDiscovery
    {
        /// <summary>
        /// Gets or sets the discovery manager.
        /// </summary>
        /// <value>
        /// The discovery manager.
        /// </value>
        private Discovery discoveryManager;

        /// <summary>
        /// The client is instantiated in DiscoverAsync
        /// </summary>
        public InTheHand.Net.Sockets.BluetoothClient Client;

        /// <summary>
        /// The discovery logger
        /// </summary>
        private readonly ILogger<MelletorProtocolBTDiscovery> discoveryLogger;
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="MelletorProtocolBTDiscovery"/> class.
        /// </summary>
        /// <param name="loggerFactory">The logger factory.</param>
        public MelletorProtocolBTDiscovery(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            this.discoveryLogger = loggerFactory.CreateLogger<MelletorProtocolBTDiscovery>();
        }

        public async Task<int> DiscoverAsync(Discovery discoveryManager, IList<IInstrument> foundList, CancellationToken cancellationToken)
        {
            // Bluetooth scan: look for devices named with Melletor/IQ
            this.Client = new InTheHand.Net.Sockets.BluetoothClient();

            // DiscoverDevices blocks, so it runs on the thread pool. The name match is a
            // case-insensitive substring test for "VOL" or "IQ", so any name containing those
            // letters is accepted.
            var devices = await Task.Run(() => this.Client.DiscoverDevices().Where(x => x.DeviceName.ToUpperInvariant().Contains("VOL") || x.DeviceName.ToUpperInvariant().Contains("IQ")));

            // Each device is built separately, so one device that fails is skipped without
            // stopping the others.
            foreach (var d in devices)
            {
                try
                {
                    // 90 = Melletor Fallback model number.  
                    // ModelCode not used for communications.  However, ModelName must start with "Melletor" and SerialNumber will be used as serialNumber throughout.
                    discoveryManager.OnFound(new MelletorProtocolInstrument(d, loggerFactory)
                    {
                        Information = new InstrumentInformation()
                        {
                            Platform = OBLAVIK.Melletor.GasAnalyserManager.Data.HardwarePlatform.Melletor,
                            Port = d.DeviceAddress.ToString(),
                            ModelCode = 90,
                            ModelName = "Melletor Instrument",
                            SerialNumber = d.DeviceName.Split("-")[1]  // include the serialnumber as part of the discovered instrument because it is already returned - removes need to query device
                        },
                        IsConnected = false
                    });
                }
                catch (Exception)
                {
                    // continue to next
                }
            }

            // The result is always 0, whatever the number of devices found.
            return 0;
        }

    }
}
