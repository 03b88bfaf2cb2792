using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Module statistics, as the module sends them.
    /// </summary>
    public class Statistics : Command
    {
        public Statistics(byte[] data)
        {
            this.Data = data;
        }
    }
}
