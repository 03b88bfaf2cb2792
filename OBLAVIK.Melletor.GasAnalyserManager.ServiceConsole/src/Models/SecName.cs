namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Models
{
    /// <summary>
    /// One row of a query that returns a single column named Name.
    /// </summary>
    public class SecName
    {
        public string Name { get; set; }
    }
}
