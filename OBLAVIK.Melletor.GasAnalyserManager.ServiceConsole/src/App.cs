/*
 * Starts the WPF application, but stops with an error message if another instance is already
 * running or if a second named mutex already exists. Otherwise it registers configuration, the
 * main window, country data and service settings with the SimpleIoc container and shows the
 * window. Command-line switches set IsServiceInstalled and DacPacPath and choose the service
 * configuration file. Registrations use factories, so files are read only when an instance is
 * first resolved.
 */
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Extensions.Configuration;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Models;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Properties;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        private static Mutex applicationMutex;
        private static Mutex concurentMutex;
        public IConfiguration Configuration { get; private set; }
        public static bool IsServiceInstalled { get; set; }

        public static string DacPacPath { get; set; }


        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Asks for initial ownership; result is false when the named mutex already exists,
            // which means an earlier instance still holds it.
            applicationMutex = new Mutex(true, "{1081b6e4-2e31-4734-8a37-3fcfa67fc769}", out bool result);

            if (!result)
            {
                System.Windows.MessageBox.Show(Resource.CanRunOnlyOneMessage, (string)Current.Resources["AppName"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Current.Shutdown();
                return;
            }

            // Only checks whether this name already exists; the handle is disposed straight after,
            // so this process never keeps it.
            concurentMutex = new Mutex(false, "{9f0d77c6-040f-4f85-9c27-ab50c226685c}", out bool asyncMutexResult);

            if (!asyncMutexResult)
            {
                System.Windows.MessageBox.Show(Resource.CannotRunWithGanSoft, (string)Current.Resources["AppName"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

                Current.Shutdown();
                return;
            }
            concurentMutex.Dispose();

            // Keeps the owning mutex reachable so collection cannot release it while the app runs.
            GC.KeepAlive(applicationMutex);

            base.OnStartup(e);

            var builder = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location))
                .AddJsonFile("appsettings.json", false, true);

            // Configuration stays null until IConfiguration is first resolved, because it is
            // assigned inside the factory.
            SimpleIoc.Default.Register<IConfiguration>(() => this.Configuration = builder.Build());
            SimpleIoc.Default.Register<MainWindow>();
            SimpleIoc.Default.Register<ICountryData>(() => new CountryData());

            // Any argument that contains /noservice anywhere sets the flag to false.
            IsServiceInstalled = !e.Args.Where(a => a.Contains("/noservice")).Any();

            var dacDACPath = e.Args.FirstOrDefault(a => a.StartsWith("/dacpac"));

            if (!string.IsNullOrEmpty(dacDACPath))
            {
                // Takes the text after the first '=', e.g. /dacpac=D:\db.dacpac gives
                // D:\db.dacpac; with no '=' IndexOf returns -1, so the whole argument is kept.
                DacPacPath = dacDACPath.Substring(dacDACPath.IndexOf('=') + 1);
            }
            else
            {
                DacPacPath = "GasAnalyserManagerDatabase.dacpac";
            }

            // A bare file name has no directory part, so the application base directory is put in
            // front of it.
            if (string.IsNullOrEmpty(Path.GetDirectoryName(DacPacPath)))
            {
                DacPacPath = AppDomain.CurrentDomain.BaseDirectory + DacPacPath;
            }


            var configFileParam = e.Args.FirstOrDefault(a => a.StartsWith("/configfile"));

            if (!string.IsNullOrEmpty(configFileParam)) 
            {
                var configFilePath = configFileParam.Substring(configFileParam.IndexOf('=') + 1);

                // Loading waits until the first resolve; any exception from Load falls back to the
                // default configuration.
                SimpleIoc.Default.Register(() =>
                {
                    try
                    {
                        return ServiceConfiguration.Load(configFilePath);
                    }
                    catch
                    {
                        return ServiceConfiguration.Default;
                    }
                });
            } else
            {
                SimpleIoc.Default.Register(() => ServiceConfiguration.Default);
            }


            SimpleIoc.Default.GetInstance<MainWindow>().Show();
        }
    }
}
