using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    ///     This class contains properties that a View can data bind to.
    ///     <para>
    ///         See http://www.galasoft.ch/mvvm
    ///     </para>
    /// </summary>
    public class AboutViewModel : ViewModelBase
    {
        /// <summary>
        /// Prefix joined to the support email to build NavigateEmail, a mail link target; "help@x"
        /// becomes "mailto:help@x".
        /// </summary>
        private const string Mailto = "mailto:";

        public AboutViewModel()
        {
            // Outside a designer this constructor sets nothing, so every property stays null and
            // every visibility flag stays false.
            if (IsInDesignMode)
            {
                ReleaseVersion = "1.2.3.45";
                ServiceVersion = "12.3";
                UIVersion = "1.3.4.5";
                DatabaseVersion = "13";
                CopyrightVersion = "(C) Sample Company";
            }
        }

        public AboutViewModel(GasAnalyserManagerService svc, SoftwareUpdater swUpdater)
        {
            ReleaseVersion = swUpdater.CurrentVersion;
            UIVersion = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            CopyrightVersion = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;

            // Without cached service information, ServiceVersion and DatabaseVersion stay null and
            // show nothing.
            if (svc.CachedServiceInformation != null)
            {
                ServiceVersion = svc.CachedServiceInformation.ServiceVersion;
                // A missing database version becomes 0 through GetValueOrDefault, so the view
                // shows "0" rather than an empty field.
                DatabaseVersion = svc.CachedServiceInformation.DatabaseVersion.GetValueOrDefault().ToString();
            }

            // The call is not awaited. The constructor returns once the method reaches its first
            // await, and the support fields are filled later through change notifications.
            SetSupportInformation();
        }

        #region PROPERTIES

        /// <summary>
        /// Set raises PropertyChanged only when the new value differs from the stored one, so
        /// repeating the same value causes no view update.
        /// </summary>
        private string releaseVersion;

        public string ReleaseVersion
        {
            get => releaseVersion;
            set => Set(ref releaseVersion, value);
        }

        private string uiVersion;

        public string UIVersion
        {
            get => uiVersion;
            set => Set(ref uiVersion, value);
        }

        private string serviceVersion;

        public string ServiceVersion
        {
            get => serviceVersion;
            set => Set(ref serviceVersion, value);
        }

        private string databaseVersion;

        public string DatabaseVersion
        {
            get => databaseVersion;
            set => Set(ref databaseVersion, value);
        }

        private string copyrightVersion;
        public string CopyrightVersion { get => copyrightVersion; set => Set(ref copyrightVersion, value); }
        private string name;

        public string Name
        {
            get => name;
            set => Set(ref name, value);
        }
        private string email;

        public string Email
        {
            get => email;
            set => Set(ref email, value);
        }

        private string navigateEmail;

        public string NavigateEmail
        {
            get => navigateEmail;
            set => Set(ref navigateEmail, value);
        }

        private string phone;

        public string Phone
        {
            get => phone;
            set => Set(ref phone, value);
        }
        private bool isVisibleName;

        public bool IsVisibleName
        {
            get => isVisibleName;
            set => Set(ref isVisibleName, value);
        }

        private bool isVisiblePhone;

        public bool IsVisiblePhone
        {
            get => isVisiblePhone;
            set => Set(ref isVisiblePhone, value);
        }

        private bool isVisibleEmail;
        public bool IsVisibleEmail { get => isVisibleEmail; set => Set(ref isVisibleEmail, value); }
        #endregion PROPERTIES

        /// <summary>
        /// Fetch support information from service
        /// </summary>
        private async void SetSupportInformation()
        {
            try
            {
            // The main window view model is taken from the application's service provider. If it
            // is not registered the lookup yields null, and the support fields stay empty and
            // hidden.
            var mainWindowViewModel = (MainWindowViewModel)App.ServiceProvider.GetService(typeof(MainWindowViewModel));
            if (mainWindowViewModel != null)
            {
                var user = mainWindowViewModel.GetCurrentUser();
                var svc = mainWindowViewModel.GetGamServices();
                if (user != null)
                {
                    // Because of ConfigureAwait(false), the assignments after this await can run
                    // on a thread-pool thread rather than the thread that started the call.
                    var supportInformation = await svc.GetIdentification(user.User.UserId).ConfigureAwait(false);
                    if (supportInformation != null)
                    {
                        Name = supportInformation.SupportName;
                        // Each visibility flag follows whether its string has text; a SupportName
                        // of "" or null gives IsVisibleName false.
                        IsVisibleName = !string.IsNullOrEmpty(supportInformation.SupportName);
                        // NavigateEmail is assigned only for a non-empty email; otherwise it keeps
                        // its earlier value, which is null on a new instance.
                        if (!string.IsNullOrEmpty(supportInformation.SupportEmail))
                        {
                            NavigateEmail = $"{Mailto}{supportInformation.SupportEmail}";
                        }

                        Email = supportInformation.SupportEmail;
                        IsVisibleEmail = !string.IsNullOrEmpty(supportInformation.SupportEmail);
                        Phone = supportInformation.SupportPhone;
                        IsVisiblePhone = !string.IsNullOrEmpty(supportInformation.SupportPhone);
                    }
                }
            }
            }
            catch (Exception)
            {
                // Support details are optional; when they cannot be fetched the fields stay empty and hidden.
            }
        }
    }
}
