using System;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using Xunit;

namespace Data.Tests
{
    // OBLAVIKGasAnalyserManagerContext on the SQL Server stand-in (stubs/), which hands on to SQLite.
    public class DataAccessTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "gamdb-" + Guid.NewGuid() + ".db");

        private OBLAVIKGasAnalyserManagerContext NewContext()
            => new OBLAVIKGasAnalyserManagerContext(new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>().UseSqlServer("Data Source=" + file).Options);

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(file);
        }

        private static Users NewUser(Guid id, string login) => new Users
        {
            Id = id, IdentityProvider = 0, LoginName = login, FirstName = "A", LastName = "B", MobilePhone = "N/A", Password = "", TimeCreatedUtc = DateTime.UtcNow
        };

        [Fact]
        public void CreatesItsTablesAndReadsBackAUserWithItsIdentityProvider()
        {
            var id = Guid.NewGuid();
            using (var db = NewContext())
            {
                Assert.True(db.Database.EnsureCreated());
                db.IdentityProviders.Add(new IdentityProviders { Id = 0, Name = "GAM" });
                db.Users.Add(NewUser(id, "admin"));
                db.SaveChanges();
            }

            using (var db = NewContext())
            {
                var user = db.Users.Include(u => u.IdentityProviderNavigation).Single(u => u.Id == id);
                Assert.Equal("admin", user.LoginName);
                Assert.Equal("GAM", user.IdentityProviderNavigation.Name);
            }
        }
    }
}
