/*
 * Holds the values the console's pages start with. The constructor sets the port, service account,
 * database name and both SQL authentication choices, and Load fills an instance from a JSON file
 * instead. Every other property starts at its type's default: null strings, a zero CountryCode and
 * a false UseOwnCertificate.
 */
using Newtonsoft.Json;
using System.IO;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Models
{
    /// <summary>
    /// The values the console's pages start with: the defaults, or a JSON file of these properties
    /// named on the command line with /configfile=path.
    /// </summary>
    public class ServiceConfiguration
    {
        public string OrganisationName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public int CountryCode { get; set; }
        public string RegistrationPassword { get; set; }
        public string SupportName { get; set; }
        public string SupportEmail { get; set; }
        public string SupportPhone { get; set; }
        public string ServiceDomain { get; set; }
        public int ServicePort { get; set; }
        public string ServiceAccount { get; set; }
        public string ServicePassword { get; set; }
        public bool UseOwnCertificate { get; set; }
        public string CertificateThumbprint { get; set; }
        public string ExportedCertificatePath { get; set; }
        public string PrivateKeyPassword { get; set; }
        public string SQLServerInstance { get; set; }
        public string DatabaseName { get; set; }
        public SQLAuthenticationType SQLInstallationAuthentication { get; set; }
        public SQLAuthenticationType SQLRunTimeAuthentication { get; set; }

        /// <summary>
        /// Each read builds a new instance, so a caller that changes the result leaves later
        /// defaults untouched.
        /// </summary>
        public static ServiceConfiguration Default => new ServiceConfiguration();

        public ServiceConfiguration()
        {
            ServicePort = 5001;
            ServiceAccount = @".\GAMService";
            DatabaseName = "GasAnalyserManager";
            // Each line builds its own list, so the two properties are separate objects; both are
            // the "Integrated" entry, which needs no password.
            SQLInstallationAuthentication = new SQLAuthenticationTypes()[0];
            SQLRunTimeAuthentication = new SQLAuthenticationTypes()[0];
        }

        /// <summary>
        /// Properties missing from the file keep their defaults.
        /// </summary>
        public static ServiceConfiguration Load(string path)
        {
            // File.ReadAllText throws when the path cannot be read. The deserialized
            // authentication types are new objects rather than entries of an
            // SQLAuthenticationTypes list, so match them by Name.
            return JsonConvert.DeserializeObject<ServiceConfiguration>(File.ReadAllText(path));
        }
    }
}
