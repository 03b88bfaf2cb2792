/*
 * Carries a user name, a password and the chosen identity provider for logging in.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class LoginData
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public IdentityProvider IProvider { get; set; }
    }
}
