namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Services
{
    public interface IFileSelector
    {
        /// <summary>
        /// The path the user chose, or null when cancelled.
        /// </summary>
        string Select(string title, string fileTypes);
    }
}
