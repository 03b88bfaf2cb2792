using System.Collections.Generic;
using System.Threading;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.Modules.Communications
{
    // Responsible for discovering any modules connected to the computer via 
    // serial channel 
    public interface IModuleDiscovery
    {
        // Search for and connect to any modules 
        Task<List<ModuleCommands>> DiscoverAsync(CancellationToken cancellationToken);
        // A new instance of IModuleCommand adds an item in the sequence
        Subject<IModuleCommands> FoundModules { get; set; }
    }
}
