/*
 * Records a module serial fitted at a numbered position in an instrument, whether it is still
 * fitted, and when it was fitted.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class InstrumentModuleRecord
    {
        public string InstrumentSerial { get; set; }
        public byte Position { get; set; }
        public string ModuleSerial { get; set; }
        public bool CurrentlyFitted { get; set; }
        public DateTime? TimeFitted { get; set; }
    }
}
