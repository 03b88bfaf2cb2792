namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Models
{
    /// <summary>
    /// How the first user signs in; the value is stored as the user's IdentityProvider (GAM = 0, AD = 1).
    /// </summary>
    public enum LoginType
    {
        LoginId = 0,
        Windows = 1
    }
}
