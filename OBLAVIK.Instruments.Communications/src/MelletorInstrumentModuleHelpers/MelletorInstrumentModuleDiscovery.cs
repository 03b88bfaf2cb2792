/*
 * Finds the modules installed in Melletor instruments and wraps each one in a ModuleCommands
 * object whose transport reaches the module through its instrument. DiscoverAsync uses either the
 * one preset Instrument or every instrument that a protocol discovery run reports. It makes sure
 * each instrument is connected and has Information, then lists that instrument's installed
 * modules. Each accepted module is pushed to FoundModules as soon as it is made, and is also
 * returned in the final list. LoggerFactory must be set before DiscoverAsync runs, because the
 * first step creates a logger from it.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using System.Reactive.Subjects;
using OBLAVIK.Melletor.Modules.Communications;
using OBLAVIK.Instruments.Communications.MelletorProtocol;
using OBLAVIK.Instruments.Communications.Data;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;


namespace OBLAVIK.Instruments.Communications.MelletorInstrumentModuleHelpers
{
    public class MelletorInstrumentModuleDiscovery : IModuleDiscovery
    {
        /// <summary>
        /// Subscribers receive each ModuleCommands while discovery is still running; nothing here
        /// calls OnCompleted on it.
        /// </summary>
        public Subject<IModuleCommands> FoundModules { get; set; } = new Subject<IModuleCommands>();

        public ILoggerFactory LoggerFactory { get; set; }

        public  IInstrument Instrument { get; set; }


        public async Task<List<ModuleCommands>> DiscoverAsync(CancellationToken cancellationToken)
        {
            var logger = LoggerFactory.CreateLogger<MelletorInstrumentModuleDiscovery>();
            ObservableCollection<IInstrument> instrumentList = null;
            // A preset Instrument replaces protocol discovery, so only that instrument is searched
            // for modules.
            if( Instrument != null)
            {
                instrumentList = new ObservableCollection<IInstrument>();
                 instrumentList.Add(Instrument);
            }
            else{
               var instrumentDiscovery = new MelletorProtocolDiscovery(LoggerFactory);
               var discoveryManager = new Discovery(LoggerFactory);
               await instrumentDiscovery.DiscoverAsync(discoveryManager, null, cancellationToken);
               instrumentList = discoveryManager.FoundList;
            }

            var foundModules = new List<ModuleCommands>();
            foreach(var instrument in instrumentList)
            {
                InstrumentInformation info = instrument.Information;
                // Connects and rereads Information only when the instrument is disconnected or has
                // none; otherwise the existing Information is kept.
                if (!instrument.IsConnected || instrument.Information == null)
                {
                    await instrument.ConnectAsync();
                    info = instrument.Information = await instrument.GetInformationAsync(cancellationToken);
                }

                var modulesList = await instrument.GetInstalledModulesAsync(cancellationToken);
                // A null module list skips this instrument without adding anything for it.
                if (modulesList == null)
                {
                    continue;
                }
                instrument.Information = info;

                foreach (var module in modulesList)
                {
                    // Only positions 0 to 253 become modules; any higher position is skipped.
                    if (module.Position > 253)
                    {
                        continue;
                    }
                    // InternalAddress is cast to a byte, which keeps its low 8 bits, and every
                    // transport shares the discovery's logger.
                    var newModuleCommands = new ModuleCommands(new MelletorInstrumentModuleTransport(logger, instrument, (byte)module.InternalAddress, module.SerialNumber));
                    FoundModules.OnNext(newModuleCommands);
                    foundModules.Add(newModuleCommands);
                }
            }

            return foundModules;
        }
    }
}
