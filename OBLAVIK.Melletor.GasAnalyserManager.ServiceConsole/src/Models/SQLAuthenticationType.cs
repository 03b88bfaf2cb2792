namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Models
{
    /// <summary>
    /// A way of signing in to SQL Server: "Integrated" (the Windows account, no password) or "SQL"
    /// (a SQL Server login with its password).
    /// </summary>
    public class SQLAuthenticationType
    {
        public string Name { get; set; }

        public bool IsPasswordRequired { get; set; }
    }
}
