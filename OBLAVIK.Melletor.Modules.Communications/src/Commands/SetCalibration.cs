namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Layout: channel, flags, then the record's sets named by flags (CalibrationRecord.ToBytes).
    /// </summary>
    public class SetCalibration : Command
    {
        public SetCalibration(Calflags flags, byte channel, CalibrationRecord record)
        {
            byte[] sets = record.ToBytes(flags);
            this.Data = new byte[2 + sets.Length];
            this.Data[0] = channel;
            this.Data[1] = (byte)flags;
            sets.CopyTo(this.Data, 2);
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
