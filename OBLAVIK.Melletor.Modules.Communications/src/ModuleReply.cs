/*
 * Holds the command code and payload that ReceiveReplyAsync copies out of a received serial
 * packet.
 */
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications
{
    public class ModuleReply
    {
        public CommandCode Code { get; set; }

        public byte[] Payload { get; set; }

        public ModuleReply()
        {

        }
    }
}
