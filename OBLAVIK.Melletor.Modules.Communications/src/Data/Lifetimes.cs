using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Lifetime counters of one device, as the module sends them.
    /// </summary>
    public class Lifetimes : Command
    {
        public Lifetimes(byte[] data)
        {
            this.Data = data;
        }
    }
}
