using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Reply to ReadStatistics: the command, then the statistics as the battery sends them.
    /// </summary>
    public class BatteryStats : Command
    {
        public BatteryCommand Command { get; set; }

        public BatteryStats(byte[] data)
        {
            this.Data = data;
            this.Command = (BatteryCommand)data[0];
        }
    }
}
