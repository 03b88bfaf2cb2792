/*
 * Holds the server, database name, an integrated security flag, and a user name and password for
 * reaching a database.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class DatabaseConfiguration
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public bool IsIntegratedSecurity { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
