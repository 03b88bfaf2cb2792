using System.Linq;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Reply to GetOutputCalibration, laid out as SetOutputCalibration writes it: channel, then
    /// the output's scale-and-offset calibration set.
    /// </summary>
    public class OutputCalibration : Command
    {
        public DefaultCalSet OutputCal { get; set; }

        public OutputCalibration(byte[] data)
        {
            this.Data = data;
            this.OutputCal = new DefaultCalSet();
            this.OutputCal.SetData(data.Skip(1).ToArray());
        }
    }
}
