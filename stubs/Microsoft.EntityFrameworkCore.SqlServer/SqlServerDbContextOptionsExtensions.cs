// Stand-in for Microsoft.EntityFrameworkCore.SqlServer: SQL Server can't be had on this machine, so
// UseSqlServer hands the connection string (e.g. "Data Source=<file>") on to EF Core's SQLite
// provider, and gives every string column SQLite's NOCASE collation, for the case-insensitive
// comparison that SQL Server's default collation gives.
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.EntityFrameworkCore
{
    /// <summary>
    /// UseSqlServer here sets up the SQLite provider and adds the NOCASE collation extension, while
    /// the real Microsoft.EntityFrameworkCore.SqlServer package sets up the SQL Server provider, so
    /// SQL Server-specific SQL and behaviour are not available through this stub.
    /// </summary>
    public static class SqlServerDbContextOptionsExtensions
    {
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString)
        {
            optionsBuilder.UseSqlite(connectionString);
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(new CaseInsensitiveStringsExtension());
            return optionsBuilder;
        }

        public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, string connectionString)
            where TContext : DbContext
            => (DbContextOptionsBuilder<TContext>)UseSqlServer((DbContextOptionsBuilder)optionsBuilder, connectionString);
    }

    internal class CaseInsensitiveStringsExtension : IDbContextOptionsExtension
    {
        public DbContextOptionsExtensionInfo Info => new ExtensionInfo(this);

        public void ApplyServices(IServiceCollection services)
            => services.AddScoped<IConventionSetPlugin, CaseInsensitiveStringsPlugin>();

        public void Validate(IDbContextOptions options)
        {
        }

        private class ExtensionInfo : DbContextOptionsExtensionInfo
        {
            public ExtensionInfo(IDbContextOptionsExtension extension) : base(extension)
            {
            }

            public override bool IsDatabaseProvider => false;
            public override string LogFragment => "CaseInsensitiveStrings ";
            public override int GetServiceProviderHashCode() => 0;
            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;
            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
                => debugInfo["CaseInsensitiveStrings"] = "1";
        }
    }

    internal class CaseInsensitiveStringsPlugin : IConventionSetPlugin, IModelFinalizingConvention
    {
        public ConventionSet ModifyConventions(ConventionSet conventionSet)
        {
            conventionSet.ModelFinalizingConventions.Add(this);
            return conventionSet;
        }

        public void ProcessModelFinalizing(IConventionModelBuilder modelBuilder, IConventionContext<IConventionModelBuilder> context)
        {
            // Only string properties with no collation of their own get NOCASE, so a collation set
            // in the model is kept. SQLite's NOCASE folds only the ASCII letters A to Z, unlike
            // SQL Server's usual case-insensitive collations, which also treat accented and other
            // non-ASCII letters as equal regardless of case.
            foreach (var entityType in modelBuilder.Metadata.GetEntityTypes())
                foreach (var property in entityType.GetDeclaredProperties())
                    if (property.ClrType == typeof(string) && property.GetCollation() == null)
                        property.Builder.UseCollation("NOCASE");
        }
    }
}
