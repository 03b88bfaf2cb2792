/*
 * Contract for one protocol's search, given the shared Discovery object and an instrument list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OBLAVIK.Instruments.Communications
{
    public interface IProtocolDiscovery
    {
        Task<int> DiscoverAsync(Discovery discoveryManager, IList<IInstrument> foundList, CancellationToken cancellationToken);
        
    }
}
