/*
 * Entity Framework Core context holding the standard ASP.NET Core Identity tables keyed to
 * ApplicationUser, with no model changes beyond the base.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Model
{
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public ApplicationDbContext(DbContextOptions options)
        : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
        }
    }
}
