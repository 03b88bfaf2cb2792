using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using ControlzEx.Theming;
using Fluent;
using Fluent.Theming;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
	{
		public static IServiceProvider ServiceProvider;
		private static System.Threading.Mutex applicationMutex;
		private static System.Threading.Mutex concurentMutex;

		#region Constructor

		/// <summary>
		/// Metadata overrides must be registered before any element is created, so they run in the
		/// static constructor, ahead of the first App instance.
		/// </summary>
		static App()
		{
			// Ensure the current culture passed into bindings is the OS culture.
			// By default, WPF uses en-US as the culture, regardless of the system settings.
			FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

			//Change default tooltipduration
			ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(DependencyObject), new FrameworkPropertyMetadata(30000));
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			//Ensure only one instance of application is opened
			applicationMutex = new System.Threading.Mutex(true, "{9f0d77c6-040f-4f85-9c27-ab50c226685c}", out var mutexCreatedNew);
			if (!mutexCreatedNew)
			{
				MessageBox.Show(global::OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources.CanRunOnlyOneMessage, (string)Application.Current.Resources["AppName"], MessageBoxButton.OK, MessageBoxImage.Error);
				Current.Shutdown();
				// Shutdown is only queued, so the main window is not loaded either.
				StartupUri = null;
				return;
			}

			//Ensure data can't be corrupted by opening as admin and concurently
			concurentMutex = new System.Threading.Mutex(false, "{1081b6e4-2e31-4734-8a37-3fcfa67fc769}", out var dataMutexCreatedNew);
			if (!dataMutexCreatedNew)
			{
				MessageBox.Show(global::OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources.CannotRunWithAdminConsoleMessage, (string)Application.Current.Resources["AppName"], MessageBoxButton.OK, MessageBoxImage.Error);
				Current.Shutdown();
				// Shutdown is only queued, so the main window is not loaded either.
				StartupUri = null;
				return;
			}
			concurentMutex.Dispose();
			GC.KeepAlive(applicationMutex);

			// The container is built before base.OnStartup, so services exist before the
			// StartupUri window is created.
			GetServiceProvider();
			// The installation's registration is checked (and made) at each start.
			ServiceProvider.GetRequiredService<SoftwareManagerService>().CheckAndRegister().FireAndForgetSafeAsync();

			// Add the blue theme and select it for the application.
			var blueTheme = new Theme(new LibraryTheme(new Uri("pack://application:,,,/OBLAVIK.Melletor.GasAnalyserManager.Client;component/Resources/RibbonThemes/MelletorTheme.xaml"), RibbonLibraryThemeProvider.DefaultInstance));
			ControlzEx.Theming.ThemeManager.Current.AddTheme(blueTheme);
			ControlzEx.Theming.ThemeManager.Current.DetectTheme(Application.Current);
			// The name must match the name declared inside MelletorTheme.xaml exactly, because
			// case-insensitive lookup is turned off.
			ControlzEx.Theming.ThemeManager.Current.ChangeTheme(Application.Current, ControlzEx.Theming.ThemeManager.Current.GetTheme("MelletorTheme", false));
			base.OnStartup(e);
			// The handlers are attached only after startup, so exceptions thrown earlier in this
			// method are not logged through them.
			SetupExceptionHandling();
		}

		/// <summary>
		/// Offline, the store is saved at exit too: its timer saves only every 5 minutes.
		/// </summary>
		protected override void OnExit(ExitEventArgs e)
		{
			var gam = ServiceProvider?.GetService<Models.GasAnalyserManagerService>();
			if (gam?.OfflineMode == true) gam.SaveLocalStore();
			base.OnExit(e);
		}
		#endregion

		#region private methods

		private void SetupExceptionHandling()
		{
			// This handler only logs; it cannot stop the process from terminating.
			AppDomain.CurrentDomain.UnhandledException += (s, e) =>
			 LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");

			DispatcherUnhandledException += (s, e) =>
			{
				LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
				// Marking it handled keeps the application running after an exception on the UI
				// thread.
				e.Handled = true;
			};

			System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
			{
				LogUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
				// Marking it observed stops the unobserved task exception from being escalated.
				e.SetObserved();
			};
		}

		private void LogUnhandledException(Exception e, string source)
		{
			Console.WriteLine($"{source} : {e}");
		}
		#endregion

		public static IServiceProvider GetServiceProvider()
		{
			// Repeated calls return the same container, so singletons are shared across callers.
			if (ServiceProvider != null)
				return ServiceProvider;

			var services = new ServiceCollection();

			var builder = new ConfigurationBuilder()
				.SetBasePath(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location))
				.AddJsonFile("appsettings.json", optional: true);

			IConfigurationRoot config = builder.Build();

			services.AddLogging(configure => configure
				.AddEventSourceLogger()
				.SetMinimumLevel(LogLevel.Information));

			var settings = Settings.Load();
			// Settings are loaded once here, and every consumer receives that same instance.
			services.AddSingleton(s => settings);

			services.AddSingleton<Models.GasAnalyserManagerService>();
            services.AddSingleton<SoftwareManagerService>();
            services.AddSingleton<UpdateDownloadService>();
            services.AddSingleton<MainWindowViewModel>();
			services.AddSingleton<UsersDialogViewModel>();
			services.AddSingleton<TechnicianEditorViewModel>();
			services.AddSingleton<RouteEditorViewModel>();
			// Scoped services resolved from the root provider act as one shared instance unless a
			// scope is created.
			services.AddScoped<ConnectedInstrumentsViewModel>();
			services.AddScoped<Helpers.IMessageBox,Helpers.UserPrompt>();
			services.AddScoped<ServerConnectionDialogViewModel>();
			services.AddTransient<InstrumentActivityViewModel>();
			services.AddScoped<InstrumentDataLoggingViewModel>();
			services.AddSingleton<ConnectedInstrumentsService>();
			services.AddScoped<ReadingSearchVM>();
			services.AddScoped<AboutViewModel>();
            services.AddSingleton<IInstrumentActivityStatus, InstrumentActivityStatusController>();
			services.AddSingleton<Models.SoftwareUpdater>();
			services.AddTransient<UserAuthDialogViewModel>();
			services.AddTransient<ConfirmPasswordDialogViewModel>();
			services.AddTransient<ChangePasswordDialogViewModel>();
			services.AddTransient<OptionsDialogViewModel>();
			services.AddTransient<FirmwareUpdateDialogViewModel>();
            services.AddScoped<ISamplePointImport,SamplePointImporter>();
			services.AddScoped<InstrumentsViewModel>();
			services.AddScoped<IConfiguration>(s => config);
            services.AddSingleton<ICurrentUser,CurrentUserService>();
 
			ServiceProvider = services.BuildServiceProvider();
			return ServiceProvider;
		}
	}
}
