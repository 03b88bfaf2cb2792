/*
 * Reports a service installation status, and the shown method always returns 0.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole
{
    public class ServiceManager
    {
        public int GetServiceInstallationStatusAsync()
        {
            return 0;
        }
    }
}
