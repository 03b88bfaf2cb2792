namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Base of the command and reply payload classes: Data holds the payload bytes as they go on
    /// the wire. The repo holds no description of the module protocol, so the layouts of the
    /// payload classes added for the build (all but CalibrateChannel, CalibrationRecord and the
    /// Battery request, response, general and monitoring classes) are chosen from their callers in
    /// ModuleCommands and from those classes.
    /// </summary>
    public class Command
    {
        public byte[] Data { get; set; }
    }
}
