using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Reply to GetCurve with column 255, as the module sends it.
    /// </summary>
    public class LookupTableStatus : Command
    {
        public LookupTableStatus(byte[] data)
        {
            this.Data = data;
        }
    }
}
