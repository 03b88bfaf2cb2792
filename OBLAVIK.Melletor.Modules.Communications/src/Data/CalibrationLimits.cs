using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Calibration limits of a channel: the channel number, then the limits as the module sends
    /// them; written back unchanged by SetCalibrationLimits.
    /// </summary>
    public class CalibrationLimits : Command
    {
        public byte Channel
        {
            get { return this.Data[0]; }
            set { this.Data[0] = value; }
        }

        public CalibrationLimits(byte[] data)
        {
            this.Data = data;
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
