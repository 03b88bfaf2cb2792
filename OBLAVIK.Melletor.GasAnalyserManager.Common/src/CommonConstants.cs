/*
 * Defines shared string constants for the manager: two brace-wrapped GUID mutex identifiers, an
 * administrators group name, and a devices configuration key.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Common
{
    public static class CommonConstants
    {
        public const string ManagerClientMutexId = "{9f0d77c6-040f-4f85-9c27-ab50c226685c}";
        public const string ConfigurationConsoleMutexId = "{1081b6e4-2e31-4734-8a37-3fcfa67fc769}";

        public const string GroupName = "System Administrators"; 

        public const string DevicesConfig = "DevicesConfig"; 
    }
}
