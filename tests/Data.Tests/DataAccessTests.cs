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

        [Fact]
        public void StringsCompareWithoutCaseAsOnSqlServer()
        {
            using var db = NewContext();
            db.Database.EnsureCreated();
            db.IdentityProviders.Add(new IdentityProviders { Id = 0, Name = "GAM" });
            db.Users.Add(NewUser(Guid.NewGuid(), "Admin"));
            db.SaveChanges();

            Assert.Equal(1, db.Users.Count(u => u.LoginName == "ADMIN"));
            Assert.Equal(0, db.Users.Count(u => u.LoginName == "Admi"));
        }

        [Fact]
        public void IdentificationIsFoundByItsCreatingUser()
        {
            var creator = Guid.NewGuid();
            using (var db = NewContext())
            {
                db.Database.EnsureCreated();
                db.Identification.Add(new Identification
                {
                    Id = Guid.NewGuid(), CreatedByUserId = creator, ServiceId = Guid.NewGuid(), TimeCreated = DateTime.UtcNow, OrganisationName = "Org",
                    Address1 = "(not provided)", Address2 = "(not provided)", CountryIsocode = 826, SupportName = "Support", SupportEmail = "s@example.org", SupportPhone = "1", IsRegistered = true
                });
                db.CsvImportMappings.Add(new CsvImportMappings { Name = "DF3", Columns = "[]", Delimiter = ",", HasHeaders = true });
                db.SaveChanges();
            }

            using (var db = NewContext())
            {
                var identification = db.Identification.Where(i => i.CreatedByUserId == creator).First();
                Assert.Equal("Support", identification.SupportName);
                Assert.Equal(826, identification.CountryIsocode);
                Assert.True(db.CsvImportMappings.Single().Id > 0);
            }
        }

        [Fact]
        public void APermissionIsGrantedOncePerObjectAndGroup()
        {
            using var db = NewContext();
            db.Database.EnsureCreated();
            var secured = new SecuredObjects { Id = Guid.NewGuid(), ObjectType = 0, ObjectId = "MasterCfg" };
            var group = Guid.NewGuid();
            db.SecuredObjects.Add(secured);
            db.ObjectPermissions.Add(new ObjectPermissions { ObjectId = secured.Id, PermittedObjectId = group, Write = true, TimeCreatedUtc = DateTime.UtcNow });
            db.SaveChanges();

            Assert.True(db.SecuredObjects.Include(s => s.ObjectPermissions).Single(s => s.ObjectId == "mastercfg").ObjectPermissions.Single().Write);
            db.ChangeTracker.Clear();
            db.ObjectPermissions.Add(new ObjectPermissions { ObjectId = secured.Id, PermittedObjectId = group, TimeCreatedUtc = DateTime.UtcNow });
            Assert.Throws<DbUpdateException>(() => db.SaveChanges());
        }
    }
}
