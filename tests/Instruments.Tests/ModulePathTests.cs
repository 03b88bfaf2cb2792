using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Instruments.Communications.MelletorInstrumentModuleHelpers;
using OBLAVIK.Instruments.Communications.MelletorProtocol;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using OBLAVIK.Melletor.Modules.Communications.Commands;
using Xunit;

namespace Instruments.Tests
{
    /// <summary>
    /// 018's module commands reaching a module through a Melletor instrument: the instrument (a
    /// loopback peer) lists its modules and forwards MODULE_PASS_THRU to the stand-in module.
    /// </summary>
    public class ModulePathTests
    {
        private static MelletorPropertyValue V(MelletorDataTypes type, object value) => new MelletorPropertyValue(type, value);

        private static MelletorPropertyValue[] ModuleRow(byte index, byte position, byte address, string serial) => new MelletorModule
        {
            Index = index, Position = position, Address = address, ModuleType = 1, HardwareType = 0, SerialNumber = serial,
            FirmwareVersion = new Version(1, 2, 3), BootloaderFirmwareVersion = new Version(1, 0),
            DateManufactured = new DateTime(2024, 1, 1), TimeFitted = new DateTime(2024, 2, 1, 10, 0, 0),
            NextManufacturingServiceDueDate = new DateTime(2025, 1, 1), NextAgentServiceDueDate = new DateTime(2025, 1, 1),
            QtyInChannels = 2
        }.ToPropertyList().ToArray();

        [Fact]
        public async Task A_module_found_on_a_connected_instrument_answers_through_the_module_pass_through()
        {
            using var peer = await MelletorPeer.StartAsync();
            var information = new InstrumentInformation { SerialNumber = "GP01234", Port = "loopback" };
            var instrument = new MelletorProtocolInstrument(peer.Client, NullLoggerFactory.Instance) { Information = information };
            var module = new ModuleStandIn.ModuleStandIn(null) { Address = 3 };
            var discovery = new MelletorInstrumentModuleDiscovery { Instrument = instrument, LoggerFactory = NullLoggerFactory.Instance };

            var found = discovery.DiscoverAsync(CancellationToken.None);
            var command = await peer.ReadCommandAsync();
            Assert.Equal(MelletorCommandIds.READ_CURRENT_MODULES, command.Id);
            // Two modules; the one in position 254 gets no transport.
            peer.Reply(command.Id, 0, new MelletorMultiplePropertyArray
            {
                Rows = new[] { ModuleRow(0, 1, 3, "M0001"), ModuleRow(1, 254, 4, "M0002") }.Select(r => r.ToList()).ToList()
            });
            command = await peer.ReadCommandAsync();
            Assert.Equal(MelletorCommandIds.GET_CHANNELS, command.Id);
            peer.Reply(command.Id, 0);

            var moduleCommands = Assert.Single(await found);
            // The instrument was connected with its information loaded: it is neither reconnected
            // nor left without its information.
            Assert.Same(information, instrument.Information);

            var info = moduleCommands.GetInformationAsync();
            command = await peer.ReadCommandAsync();
            Assert.Equal(MelletorCommandIds.MODULE_PASS_THRU, command.Id);
            Assert.Equal((byte)3, command.Properties[0].Value);
            var raw = (byte[])command.Properties[1].Value;
            Assert.Equal(new byte[] { (byte)CommandCode.GetModuleInfo, 0, 0 }, raw);
            peer.Reply(command.Id, 0, V(MelletorDataTypes.Array, module.Answer((CommandCode)raw[0], raw.Skip(3).ToArray())));

            var result = await info;
            Assert.Equal("M0001", result.SerialNumber);
            Assert.Equal("IR-DUAL-2", result.PartNumber);
        }
    }
}
