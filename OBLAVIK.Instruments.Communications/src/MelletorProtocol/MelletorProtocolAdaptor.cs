/*
 * Declares two discovery classes that add no members of their own; each only passes its logger
 * factory to the shared base class, so all behaviour comes from that base.
 */
using OBLAVIK.Melletor.Modules.Communications;
using Microsoft.Extensions.Logging;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Instruments.Communications.MelletorProtocol;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public class MelletorProtocolDiscovery : CommonProtocolMelletorDiscovery
    {
        public MelletorProtocolDiscovery(ILoggerFactory loggerFactory) : base(loggerFactory)
        {
        }
    }

    /// <summary>
    /// Identical in code to MelletorProtocolDiscovery; the two differ only by type name.
    /// </summary>
    public class MelletorProtocolDiscoveryLegacy : CommonProtocolMelletorDiscovery
    {
        public MelletorProtocolDiscoveryLegacy(ILoggerFactory loggerFactory) : base(loggerFactory)
        {
        }
    }
}
