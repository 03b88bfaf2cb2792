/*
 * Runs the service console's wizard logic without its constructor. Pages makes an uninitialised
 * MainWindowViewModel and writes its fields by name, and Call invokes its non-public methods by
 * reflection. The deploy test sends CreateBuilder's result to SaveConfiguration and reads the
 * saved settings back through the service's SaveableConfiguration. The failed-run test emits small
 * assemblies named PresentationFramework and WindowsBase for the run to load, then follows the
 * Start command's CanExecute across the run. The package test compares the dacpac's tables and
 * script with the two EF Core models.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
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
        /// <summary>
        /// Six fields get defaults first and the caller's pairs are applied after them, so a pair
        /// naming the same field wins. For example, ("databaseDeploymentAuthentication", SQL)
        /// replaces the Integrated default. A field name that does not exist makes GetField return
        /// null and the call throw, as does a value of the wrong type.
        /// </summary>
        private static MainWindowViewModel Pages(params (string Field, object Value)[] values)
        {
            // No constructor runs, so every field not set below stays null, false or zero.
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
            // Reading WindowsBase.Value here builds and loads that assembly first.
            var application = wpf.DefineDynamicModule("PresentationFramework").DefineType("System.Windows.Application", TypeAttributes.Public, WindowsBase.Value.GetType("System.Windows.Threading.DispatcherObject"));
            var current = application.DefineMethod("get_Current", MethodAttributes.Public | MethodAttributes.Static, application, Type.EmptyTypes).GetILGenerator();
            current.Emit(OpCodes.Newobj, application.DefineDefaultConstructor(MethodAttributes.Public));
            current.Emit(OpCodes.Ret);
            application.CreateType();
            // Goes into the default context, where the Resolving handler of the failed-run test
            // hands it out for the name PresentationFramework.
            return Load(wpf, AssemblyLoadContext.Default);
        });

        // Application.Current.Dispatcher.Invoke runs the action on the calling thread. WindowsBase stands in the
        // shared framework too (a facade), so the stand-in has a context of its own.
        private static readonly Lazy<System.Reflection.Assembly> WindowsBase = new Lazy<System.Reflection.Assembly>(() =>
        {
            // Emits Dispatcher, whose Invoke(Action) calls the action, and DispatcherObject, whose
            // get_Dispatcher returns a new Dispatcher. DispatcherObject's public default
            // constructor is what Application's default constructor chains to.
            var windowsBase = new PersistedAssemblyBuilder(new AssemblyName("WindowsBase") { Version = new Version(10, 0, 0, 0) }, typeof(object).Assembly);
            var module = windowsBase.DefineDynamicModule("WindowsBase");
            var dispatcher = module.DefineType("System.Windows.Threading.Dispatcher", TypeAttributes.Public);
            var invoke = dispatcher.DefineMethod("Invoke", MethodAttributes.Public, null, new[] { typeof(Action) }).GetILGenerator();
            invoke.Emit(OpCodes.Ldarg_1);
            invoke.Emit(OpCodes.Callvirt, typeof(Action).GetMethod("Invoke"));
            invoke.Emit(OpCodes.Ret);
            var owner = module.DefineType("System.Windows.Threading.DispatcherObject", TypeAttributes.Public);
            var get = owner.DefineMethod("get_Dispatcher", MethodAttributes.Public, dispatcher, Type.EmptyTypes).GetILGenerator();
            get.Emit(OpCodes.Newobj, dispatcher.DefineDefaultConstructor(MethodAttributes.Public));
            get.Emit(OpCodes.Ret);
            owner.DefineDefaultConstructor(MethodAttributes.Public);
            dispatcher.CreateType();
            owner.CreateType();
            return Load(windowsBase, new AssemblyLoadContext("WindowsBase"));
        });

        /// <summary>
        /// Saves the emitted image into memory and rewinds the stream to 0 before loading. Left at
        /// its end, the stream would give the load nothing to read.
        /// </summary>
        private static System.Reflection.Assembly Load(PersistedAssemblyBuilder assembly, AssemblyLoadContext context)
        {
            var image = new MemoryStream();
            assembly.Save(image);
            image.Position = 0;
            return context.LoadFromStream(image);
        }

        /// <summary>
        /// Looks only at non-public instance methods, so a public or renamed method comes back null
        /// and the call throws. args are matched by position.
        /// </summary>
        private static object Call(MainWindowViewModel vm, string method, params object[] args)
        {
            return typeof(MainWindowViewModel).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(vm, args);
        }

        [Fact]
        public void DeploySavesTheRuntimeLoginAndWhereTheServiceListens()
        {
            // PROGRAMDATA is pointed at a new temporary folder for this test. The finally block
            // restores the old value and deletes the folder with whatever was saved into it.
            string programData = Directory.CreateTempSubdirectory().FullName;
            string saved = Environment.GetEnvironmentVariable("PROGRAMDATA");
            Environment.SetEnvironmentVariable("PROGRAMDATA", programData);
            try
            {
                // SQL logins are chosen for both deployment and runtime, with different names and
                // passwords, so the saved connection shows which pair it took.
                var vm = Pages(("isDeploy", true), ("isSignInEnabled", true), ("loginName", "admin@example.com"),
                    ("databaseDeploymentAuthentication", new SQLAuthenticationTypes().Find("SQL")), ("databaseDeploymentUsername", "deployer"), ("databaseDeploymentPassword", "d-secret"),
                    ("databaseRuntimeAuthentication", new SQLAuthenticationTypes().Find("SQL")), ("databaseRuntimeUsername", "gamruntime"), ("databaseRuntimePassword", "r-secret"));
                // CreateBuilder's result goes straight into SaveConfiguration.
                Call(vm, "SaveConfiguration", Call(vm, "CreateBuilder"));

                var service = new OBLAVIK.Melletor.GasAnalyserManager.Service.Services.SaveableConfiguration();
                // The saved GAMDBContext connection carries the runtime user and password, not the
                // deployment user, along with the database name and Encrypt=False.
                string connection = (string)service.Settings["GAMDBContext"];
                Assert.Contains("User ID=gamruntime", connection);
                Assert.Contains("Password=r-secret", connection);
                Assert.DoesNotContain("deployer", connection);
                Assert.Contains("Initial Catalog=GasAnalyserManager", connection);
                Assert.Contains("Encrypt=False", connection);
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

        /// <summary>
        /// The Resolving handler returns the emitted assemblies only for the names
        /// PresentationFramework and WindowsBase, and null for any other, so every other lookup
        /// fails as it would without it.
        /// </summary>
        [Fact]
        public async Task FailedDeployIsNotReportedFinishedAndCanBeStartedAgain()
        {
            // The run names App (its .dacpac path), a WPF Application, and re-queries the commands through its
            // Dispatcher: stand-ins for WPF's assemblies here, so the run can be compiled off Windows.
            AssemblyLoadContext.Default.Resolving += (context, name) => name.Name == "PresentationFramework" ? Wpf.Value : name.Name == "WindowsBase" ? WindowsBase.Value : null;
            // No country chosen on the Registration page: the run fails inside its try.
            var vm = Pages(("isDeploy", true), ("isDatabaseReady", true));
            // Start as the constructor makes it: its CanExecute is the constructor's lambda that reads the run's task
            // (ldfld configurationTask), re-queried, as by the Start button, whenever it is raised.
            FieldInfo run = typeof(MainWindowViewModel).GetField("configurationTask", BindingFlags.Instance | BindingFlags.NonPublic);
            // The pattern is the ldfld byte named in the comment above, followed by
            // configurationTask's metadata token in BitConverter's byte order.
            byte[] readsRun = new byte[] { 0x7B }.Concat(BitConverter.GetBytes(run.MetadataToken)).ToArray();
            // Picks the one non-public instance method whose name begins with "<.ctor>", returns
            // bool and whose IL contains that pattern. Single throws if none or several match.
            MethodInfo canStart = typeof(MainWindowViewModel).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(m => m.Name.StartsWith("<.ctor>") && m.ReturnType == typeof(bool) && m.GetMethodBody().GetILAsByteArray().AsSpan().IndexOf(readsRun) >= 0);
            // CanExecute goes through that method on vm, and Execute calls PerformConfiguration.
            var start = new RelayCommand(() => Call(vm, "PerformConfiguration"), () => (bool)canStart.Invoke(vm, null));
            var canExecute = new ConcurrentQueue<bool>();
            // Each raise records CanExecute at that moment. The queue is concurrent because raises
            // can come from the run's thread.
            start.CanExecuteChanged += (sender, e) => canExecute.Enqueue(start.CanExecute(null));
            typeof(MainWindowViewModel).GetProperty("StartConfigurationCommand").SetValue(vm, start);
            // The other two commands get empty actions, so the run finds a command object where it
            // uses them.
            typeof(MainWindowViewModel).GetProperty("DatabaseNextCommand").SetValue(vm, new RelayCommand(() => { }));
            vm.CloseAppCommand = new RelayCommand(() => { });
            // The run goes on once the click has returned, as a run on a host outlasts it.
            var clicked = new ManualResetEventSlim();
            // When IsBusy turns true, the handler holds the raising thread until the test has
            // returned from Execute and set clicked. Wait has no timeout, so an IsBusy raised on
            // the test thread itself would hang the test.
            vm.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(vm.IsBusy) && vm.IsBusy) clicked.Wait(); };

            start.Execute(null);
            clicked.Set();
            // configurationTask is read only after Execute has returned and is then awaited, so
            // the assertions see the state the run ended in.
            await (Task)run.GetValue(vm);

            // After the failure every run flag is cleared, Start is shown again, and the log holds
            // no "Succeeded".
            Assert.False(vm.IsConfigurationFinishedOK);
            Assert.False(vm.IsConfigurationRunning);
            Assert.False(vm.IsBusy);
            Assert.True(vm.IsVisibleStartButton);
            Assert.StartsWith("Complete. Shutting down = False", vm.StartText);
            Assert.DoesNotContain("Succeeded", vm.DeploymentLog);
            // Start is disabled while the run goes on, and re-queried where it ends: it can execute again.
            Assert.True(SpinWait.SpinUntil(() => canExecute.Count == 2, TimeSpan.FromSeconds(10)));
            // Waits up to ten seconds for exactly two raises: false while the run's task is going,
            // then true once it has ended.
            Assert.Equal(new[] { false, true }, canExecute);
        }

        [Fact]
        public void DatabasePackageHoldsTheTablesOfBothServiceContexts()
        {
            // The dacpac is read from the test's output folder twice: as a package for its
            // post-deployment script and as a model for its tables.
            string path = Path.Combine(AppContext.BaseDirectory, "GasAnalyserManagerDatabase.dacpac");
            using (DacPackage package = DacPackage.Load(path))
            using (TSqlModel model = TSqlModel.LoadFromDacpac(path, new ModelLoadOptions()))
            {
                // Table names are compared without schema, keeping only the last part of each
                // name.
                var tables = model.GetObjects(DacQueryScopes.UserDefined, ModelSchema.Table).Select(t => t.Name.Parts.Last()).ToHashSet();
                // Building the models opens no connection, so the connection strings are never
                // used. UseOpenIddict adds OpenIddict's entities to the first context's model.
                var gam = new OBLAVIKGasAnalyserManagerContext(new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>().UseSqlServer("Data Source=:memory:").UseOpenIddict().Options);
                var identity = new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>().UseSqlServer("Data Source=:memory:").Options);
                // Entity types without a table are dropped and both contexts' names merged into
                // one set, which must hold exactly 63 names. Subset then requires each of them to
                // be a table in the package, which may hold more.
                var mapped = gam.Model.GetEntityTypes().Concat(identity.Model.GetEntityTypes()).Select(e => e.GetTableName()).Where(n => n != null).ToHashSet();
                Assert.Equal(63, mapped.Count);
                Assert.Subset(tables, mapped);

                // The rows the deploy run reads after the deployment.
                string rows = new StreamReader(package.PostDeploymentScript).ReadToEnd();
                // The post-deployment script is read whole as text and searched for these two
                // quoted literals.
                Assert.Contains("'System Administrators'", rows);
                Assert.Contains("'MasterCfg'", rows);
            }
        }
    }
}
