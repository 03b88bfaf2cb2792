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
    /// 018's module commands reaching a module through a Melletor instrument: the instrument
    /// (stubs/MelletorInstrument) lists its modules and forwards MODULE_PASS_THRU to its stand-in module.
    /// </summary>
    public class ModulePathTests
    {
        [Fact]
        public async Task A_module_found_on_a_connected_instrument_answers_through_the_module_pass_through()
        {
            using var melletor = new ConnectedMelletor();
            // A second module, in position 254, gets no transport.
            using (var db = melletor.Device.Open())
            {
                db.Modules.Add(new OBLAVIK.Instruments.Melletor.Models.Modules { Id = 4, Type = 1, SerialNumber = "M0002", BayNumber = 254, Present = 1 });
                db.SaveChanges();
            }
            var information = new InstrumentInformation { SerialNumber = "GP00001", Port = "loopback" };
            var instrument = melletor.Instrument;
            instrument.Information = information;
            var discovery = new MelletorInstrumentModuleDiscovery { Instrument = instrument, LoggerFactory = NullLoggerFactory.Instance };

            var moduleCommands = Assert.Single(await discovery.DiscoverAsync(CancellationToken.None));
            // The instrument was connected with its information loaded: it is neither reconnected
            // nor left without its information.
            Assert.Same(information, instrument.Information);

            var result = await moduleCommands.GetInformationAsync();
            Assert.Equal("M0001", result.SerialNumber);
            Assert.Equal("IR-DUAL-2", result.PartNumber);
        }
    }
}
