using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public class UserAccountData
    {
        public Guid UserId { get; set; }
        public string LoginName { get; set; }
        public string Password { get; set; }
        public string MobilePhone { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        /// <summary>
        /// Return true if user has to reset the password on next login
        /// </summary>
        public Boolean ResetPWD { get; set; }
        public UserGroup Role { get; set; }
        public IdentityProvider IProvider { get; set; }
    }
}
