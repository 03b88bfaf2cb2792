/*
 * Exposes the current user's account data and names. User can be set directly or through
 * SetCurrentUser.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Services
{
    public interface ICurrentUser
    {
        UserAccountData User { get; set; }
        string LoginName { get; set; }
        string WindowsName { get; }
        string ComputerName { get; }
        bool CanSeeUsers { get; }
        void SetCurrentUser(UserAccountData user);
    }
}
