namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Base of the command and reply payload classes: Data holds the payload bytes as they go on
    /// the wire.
    /// </summary>
    public class Command
    {
        public byte[] Data { get; set; }
    }
}
