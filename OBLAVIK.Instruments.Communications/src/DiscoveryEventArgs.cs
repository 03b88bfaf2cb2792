/*
 * Event data that carries the single instrument an event concerns.
 */
using System;

namespace OBLAVIK.Instruments.Communications
{
    public class DiscoveryEventArgs : EventArgs
    {
        public IInstrument Instrument;

        public DiscoveryEventArgs(IInstrument instrument)
        {
            this.Instrument = instrument;
        }
    }

}
