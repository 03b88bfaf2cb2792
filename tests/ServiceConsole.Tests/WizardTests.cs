using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Model;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Model;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Models;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.ViewModels;
using Xunit;

namespace ServiceConsole.Tests
{
    /// <summary>
    /// The wizard's runs through its view model. Its constructor needs Windows (accounts, registry),
    /// so the pages' values are set on an uninitialised instance and its members called as the wizard
    /// calls them.
    /// </summary>
    public class WizardTests
    {
        private static MainWindowViewModel Pages(params (string Field, object Value)[] values)
        {
            var vm = (MainWindowViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainWindowViewModel));
            var types = new SQLAuthenticationTypes();
            foreach (var (field, value) in new (string, object)[] { ("databaseServerName", "."), ("databaseName", "GasAnalyserManager"),
                ("databaseDeploymentAuthentication", types.Find("Integrated")), ("databaseRuntimeAuthentication", types.Find("Integrated")),
                ("serviceDomain", "gam.example.com"), ("servicePort", 5001) }.Concat(values))
            {
                typeof(MainWindowViewModel).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(vm, value);
            }
            return vm;
        }

        private static readonly Lazy<System.Reflection.Assembly> Wpf = new Lazy<System.Reflection.Assembly>(() =>
        {
            var wpf = new PersistedAssemblyBuilder(new AssemblyName("PresentationFramework") { Version = new Version(10, 0, 0, 0) }, typeof(object).Assembly);
            wpf.DefineDynamicModule("PresentationFramework").DefineType("System.Windows.Application", TypeAttributes.Public, typeof(object)).CreateType();
            var image = new MemoryStream();
            wpf.Save(image);
            image.Position = 0;
            return AssemblyLoadContext.Default.LoadFromStream(image);
        });

        private static object Call(MainWindowViewModel vm, string method, params object[] args)
        {
            return typeof(MainWindowViewModel).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(vm, args);
        }

        [Fact]
        public void DeploySavesTheRuntimeLoginAndWhereTheServiceListens()
        {
            string programData = Directory.CreateTempSubdirectory().FullName;
            string saved = Environment.GetEnvironmentVariable("PROGRAMDATA");
            Environment.SetEnvironmentVariable("PROGRAMDATA", programData);
            try
            {
                var vm = Pages(("isDeploy", true), ("isSignInEnabled", true), ("loginName", "admin@example.com"),
                    ("databaseDeploymentAuthentication", new SQLAuthenticationTypes().Find("SQL")), ("databaseDeploymentUsername", "deployer"), ("databaseDeploymentPassword", "d-secret"),
                    ("databaseRuntimeAuthentication", new SQLAuthenticationTypes().Find("SQL")), ("databaseRuntimeUsername", "gamruntime"), ("databaseRuntimePassword", "r-secret"));
                Call(vm, "SaveConfiguration", Call(vm, "CreateBuilder"));

                var service = new OBLAVIK.Melletor.GasAnalyserManager.Service.Services.SaveableConfiguration();
                string connection = (string)service.Settings["GAMDBContext"];
                Assert.Contains("User ID=gamruntime", connection);
                Assert.Contains("Password=r-secret", connection);
                Assert.DoesNotContain("deployer", connection);
                Assert.Contains("Initial Catalog=GasAnalyserManager", connection);
                Assert.Equal("https://gam.example.com:5001", service.Settings["Urls"]);
                Assert.Equal(5001, int.Parse((string)service.Settings["https_port"]));
                Assert.Equal("gam.example.com", service.Settings["ServiceDomain"]);
                Assert.Equal(true, service.Settings["SignIn"]);
                Assert.Equal("admin@example.com", service.Settings["LoginName"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PROGRAMDATA", saved);
                Directory.Delete(programData, true);
            }
        }

        [Fact]
        public async Task FailedDeployIsNotReportedFinished()
        {
            // The run names App (its .dacpac path), a WPF Application: a bare one stands for WPF's
            // assembly here, so the run can be compiled off Windows.
            AssemblyLoadContext.Default.Resolving += (context, name) => name.Name == "PresentationFramework" ? Wpf.Value : null;
            // No country chosen on the Registration page: the run fails inside its try.
            var vm = Pages(("isDeploy", true), ("isConfigurationRunning", true));
            await (Task)Call(vm, "PerformConfigurationDeployAsync");

            Assert.False(vm.IsConfigurationFinishedOK);
            Assert.False(vm.IsConfigurationRunning);
            Assert.False(vm.IsBusy);
            Assert.True(vm.IsVisibleStartButton);
            Assert.StartsWith("Complete. Shutting down = False", vm.StartText);
            Assert.DoesNotContain("Succeeded", vm.DeploymentLog);
        }

        [Fact]
        public void DatabasePackageHoldsTheTablesOfBothServiceContexts()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "GasAnalyserManagerDatabase.dacpac");
            using (DacPackage package = DacPackage.Load(path))
            using (TSqlModel model = TSqlModel.LoadFromDacpac(path, new ModelLoadOptions()))
            {
                var tables = model.GetObjects(DacQueryScopes.UserDefined, ModelSchema.Table).Select(t => t.Name.Parts.Last()).ToHashSet();
                var gam = new OBLAVIKGasAnalyserManagerContext(new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>().UseSqlServer("Data Source=:memory:").UseOpenIddict().Options);
                var identity = new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>().UseSqlServer("Data Source=:memory:").Options);
                var mapped = gam.Model.GetEntityTypes().Concat(identity.Model.GetEntityTypes()).Select(e => e.GetTableName()).Where(n => n != null).ToHashSet();
                Assert.Equal(63, mapped.Count);
                Assert.Subset(tables, mapped);

                // The rows the deploy run reads after the deployment.
                string rows = new StreamReader(package.PostDeploymentScript).ReadToEnd();
                Assert.Contains("'System Administrators'", rows);
                Assert.Contains("'MasterCfg'", rows);
            }
        }
    }
}
