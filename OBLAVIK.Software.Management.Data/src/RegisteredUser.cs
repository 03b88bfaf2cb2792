using System;

namespace OBLAVIK.Software.Management.Data
{
    /// <summary>
    /// The person who registered an installation, sent as the User of a RegistrationInformation
    /// or on its own to api/User/Register.
    /// </summary>
    public class RegisteredUser
    {
        public Guid UserID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public string OrganisationName { get; set; }
        public int CountryCode { get; set; }
    }
}
