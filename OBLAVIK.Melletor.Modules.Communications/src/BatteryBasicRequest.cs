/*
 * Wraps one battery command code as a one-byte payload in the inherited Data, which ToBytes hands
 * back.
 */
namespace OBLAVIK.Melletor.Modules.Communications
{
    using Commands;

    namespace Data
    {
        /// <summary>
        /// Data payload for CommandReadBasic and CommandWriteBasic
        /// </summary>
        public class BatteryBasicRequest : Command
        {
            public BatteryBasicRequest(BatteryCommand command)
            {
                this.Data = new byte[1];
                this.Data[0] = (byte)command;
            }

            public byte[] ToBytes()
            {
                // The same array instance is returned, so changing it changes this request.
                return this.Data;
            }
        }
    }
}
