using OBLAVIK.Melletor.Modules.Communications.Data;

namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Layout: channel, then the output's calibration set; the same layout GetOutputCalibration
    /// replies with.
    /// </summary>
    public class SetOutputCalibration : Command
    {
        public SetOutputCalibration(byte channel, DefaultCalSet outputCal)
        {
            byte[] set = outputCal.GetBytes();
            this.Data = new byte[1 + set.Length];
            this.Data[0] = channel;
            set.CopyTo(this.Data, 1);
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
