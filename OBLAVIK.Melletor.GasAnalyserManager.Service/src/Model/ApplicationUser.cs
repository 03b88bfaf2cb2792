/*
 * ASP.NET Core Identity user type adding nothing to IdentityUser.
 */
using Microsoft.AspNetCore.Identity;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Model
{
    public class ApplicationUser:IdentityUser
    {
        public ApplicationUser() : base()
        {

        }
    }
}
