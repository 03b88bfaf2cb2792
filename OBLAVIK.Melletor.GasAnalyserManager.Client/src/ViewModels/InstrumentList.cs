using Newtonsoft.Json;

using OBLAVIK.Instruments.Communications;
using System.Collections.ObjectModel;
using System.Linq;


namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// Observable so bound views track adds, removes and clears.
    /// </summary>
    public class InstrumentList : ObservableCollection<Instrument>
    {
        

        /// <summary>Finds the instrument with the specified serial number.</summary>
        /// <param name="serialNumber">The serial number to look for.</param>
        /// <returns>The instrument with the specified serial number otherwise it returns null.</returns>
        public Instrument FindSerialNumber(string serialNumber) =>
            this.Where(i => i.SerialNumber == serialNumber).FirstOrDefault();

        /// <summary>
        /// These overrides only call the base, so equality stays reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
