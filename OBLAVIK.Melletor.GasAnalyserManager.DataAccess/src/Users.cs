/*
 * A user account keyed by a Guid, with an identity provider, login and personal names, a mobile
 * phone, password fields and created and modified UTC times. It also holds settings and email
 * credential strings. Download activities, logging sessions and tag activities refer back to it
 * through their nullable UserId.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class Users
    {
        public Users()
        {
            // All three collections start empty and compare by reference, so activities can be
            // attached right after construction.
            ReadingDownloadActivity = new HashSet<ReadingDownloadActivity>();
            ReadingLoggingSession = new HashSet<ReadingLoggingSession>();
            TagActivities = new HashSet<TagActivities>();
        }

        public Guid Id { get; set; }
        /// <summary>
        /// IdentityProvider is the int key, and IdentityProviderNavigation holds the
        /// IdentityProviders object it names.
        /// </summary>
        public int IdentityProvider { get; set; }
        public string LoginName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MobilePhone { get; set; }
        /// <summary>
        /// IsPasswordExpired and PasswordExpiryTime are stored separately, and nothing here keeps
        /// the flag in step with the time.
        /// </summary>
        public bool IsPasswordExpired { get; set; }
        public string Password { get; set; }
        public DateTime TimeCreatedUtc { get; set; }
        public DateTime? TimeModifiedUtc { get; set; }
        public DateTime? PasswordExpiryTime { get; set; }
        /// <summary>
        /// UserSettings and EmailCredentials are plain strings whose format this class does not
        /// define.
        /// </summary>
        public string UserSettings { get; set; }
        public string EmailCredentials { get; set; }

        public virtual IdentityProviders IdentityProviderNavigation { get; set; }
        public virtual ICollection<ReadingDownloadActivity> ReadingDownloadActivity { get; set; }
        public virtual ICollection<ReadingLoggingSession> ReadingLoggingSession { get; set; }
        public virtual ICollection<TagActivities> TagActivities { get; set; }
    }
}
