/*
 * Holds one installation's registration record: ids, version, install time, computer and user
 * details, and an integer status.
 */
using System;

namespace OBLAVIK.Software.Management.Data
{
    public class RegistrationInformation
    {
        public const int NotRegistered = 0;
        public const int RegistrationSent = 1;
        public const int RegistrationConfirmed = 2;
        public const int RegistrationRejected = 3;
        public const int RegistrationExpired = 4;

        public string ApplicationId { get; set; }
        public Guid InstallationId { get; set; }
        public Guid ServiceInstallationId { get; set; }
        
        public string Version { get; set; }
        public DateTime InstallTimeUTC { get; set; }

        /// <summary>
        /// Null until assigned.
        /// </summary>
        public ComputerInfo ComputerInfo { get; set; }
        public RegisteredUser User { get; set; }

        /// <summary>
        /// Status is a plain int; nothing here limits it to the five constants above.
        /// </summary>
        public int Status { get; set; }

    }
}
