using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Models
{
    /// <summary>
    /// The authentication types offered for deployment and runtime; the first is the default.
    /// </summary>
    public class SQLAuthenticationTypes : List<SQLAuthenticationType>
    {
        public SQLAuthenticationTypes()
        {
            Add(new SQLAuthenticationType { Name = "Integrated", IsPasswordRequired = false });
            Add(new SQLAuthenticationType { Name = "SQL", IsPasswordRequired = true });
        }

        /// <summary>
        /// The type of that name, or null.
        /// </summary>
        public SQLAuthenticationType Find(string name)
        {
            return Find(t => t.Name == name);
        }
    }
}
