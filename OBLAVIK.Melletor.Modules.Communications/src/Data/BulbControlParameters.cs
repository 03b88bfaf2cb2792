using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// IR bulb control parameters, kept as the module sends them and written back
    /// unchanged by SetModuleParameters.
    /// </summary>
    public class BulbControlParameters : Command
    {
        public BulbControlParameters(byte[] data)
        {
            this.Data = data;
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
