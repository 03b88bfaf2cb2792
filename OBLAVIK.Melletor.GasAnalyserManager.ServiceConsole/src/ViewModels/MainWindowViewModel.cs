/*
 * Drives a setup wizard that deploys or updates a Windows service and its SQL Server database. The
 * constructor seeds fields from a ServiceConfiguration, creates the RelayCommands, then assigns
 * properties whose setters validate and re-query commands, so each command must exist before a
 * setter raises it. CurrentTab takes literal page names: deploying runs REGISTRATION, LOGIN,
 * SERVICE, DATABASE, SUPPORT, SETUP; updating runs LOGIN, SERVICE, UPDATE. Start runs the chosen
 * path on a pool thread: service account, logon right, TLS certificates, database work, settings
 * saved through SaveableConfiguration, then the service start. The settings file is re-read at
 * each use.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto;
using OBLAVIK.Software.Management.Client;
using OBLAVIK.Software.Management.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Models;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;
using UserManager = OBLAVIK.Melletor.GasAnalyserManager.Service.Services.UserManager;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.ViewModels
{
    /// <summary>
    /// Each property writes its backing field through ViewModelBase.Set, which raises
    /// PropertyChanged only when the value differs. Many setters also re-run a validator or call
    /// RaiseCanExecuteChanged on a command, and that is how the wizard's Next and Start buttons
    /// follow the fields.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase, INotifyPropertyChanged
    {
        /// <summary>
        /// The same name drives the ServiceController calls and the WMI Win32_Service query, so
        /// both act on one installed service.
        /// </summary>
        private readonly string OBLAVIKGasAnalyserManagerSvc = "OBLAVIKGasAnalyserManagerSvc";
        /// <summary>
        /// The pattern has no ^ or $ anchors, so Regex.IsMatch accepts any string that contains an
        /// address-shaped part, not only a string that is wholly an address.
        /// </summary>
        private readonly string emailAddressFormatRegEx = "[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?\\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?";
        /// <summary>
        /// Set to true by CheckUserExist when the login is already in the database.
        /// ValidateUserAccounts and the LoginName setter read it, and the LoginName setter clears
        /// it again.
        /// </summary>
        private bool isUserExist;
        /// <summary>
        /// Used only to encode the first user's password with EncodePW before it is stored in the
        /// Users table.
        /// </summary>
        private UserManager UManager;
        private string organisationName;
        private string firstName;
        private string lastName;
        private string registrationEmailAddress;
        public string windowsName;
        private string loginName;
        private string registrationAccountPassword;
        private string registrationAccountPasswordConfirmation;
        private bool isNeedCreateNewUser;
        private bool isProceedExistingUser;
        private bool isSignInEnabled;
        /// <summary>
        /// Cast to int and stored as the new user's IdentityProvider, so the enum values must match
        /// what the service expects there.
        /// </summary>
        private LoginType logType;
        private bool isRegistered;
        private bool isAccountsSpecified;
        private bool isAccountsSet;
        private Country selectedCountry;
        private string serviceDomain;
        private int servicePort;
        private bool isNewServiceAccount;
        private string serviceAccountUsername;
        private string serviceAccountPassword;
        private string serviceAccountPasswordView;
        /// <summary>
        /// Passed is required by SecurityNextCommand's CanExecute; any change to the service user
        /// name or password puts it back to NotTested.
        /// </summary>
        private TestOptionStates isServiceCredentialsValid;
        /// <summary>
        /// Set to Failed when ServiceCheckMessage holds an error to show, and to NotTested at the
        /// start of each credential test.
        /// </summary>
        private TestOptionStates isServiceCheckMessage;
        private string serviceCheckMessage;
        private bool isUsingOwnCertificate;
        private bool isCreatingCertificate;
        private string certificateThumbprint;
        private string exportedCertificatePath;
        private string privateKeyPassword;
        private bool isNotSQLServerInstalledLocally;
        private ObservableCollection<string> localSQLServers;
        private string databaseServerName;
        private string databaseServerErrorMessage;
        private string connectionString;
        private string databaseName;
        private SQLAuthenticationType databaseDeploymentAuthentication;
        private string databaseDeploymentUsername;
        private string databaseDeploymentPassword;
        private bool isDeploymentCredentialsInvalid;
        private bool isDeploymentCredentialsValid;
        private bool databaseNameisNotUnique;
        private SQLAuthenticationType databaseRuntimeAuthentication;
        private string databaseRuntimeUsername;
        private string databaseRuntimePassword;
        private bool isRuntimeCredentialsInvalid;
        private bool isRuntimeCredentialsValid;
        private bool isDatabaseReady;
        private bool isVisibleStartButton;
        private bool isVisibleCloseButton;
        private bool showCheckBoxes;
        private string supportedName;
        private string supportPhoneNumber;
        private string supportEmailAddress;
        private object currentTab;
        /// <summary>
        /// Read from configuration in the constructor and handed to the management client during
        /// deployment; both stay null when the keys are absent.
        /// </summary>
        private string OBLAVIKSoftwareServiceUrl;
        private string OBLAVIKSoftwareServiceKey;
        /// <summary>
        /// Becomes true when the last page before Start is reached, from DatabaseNextCommand on
        /// deploy or SecurityNextCommand on update.
        /// </summary>
        private bool isReadyToSetup;
        private string deploymentLog;
        private bool isConfigurationRunning;
        private bool isConfigurationFinishedOK;
        private bool isRegistrationRegistered;
        private bool isServiceConfigured;
        private bool isSQLOK;
        private bool isDatabaseInstalled;
        private bool isDatabaseConfigured;
        private bool isSchemaUpdated;
        private bool isServiceRunning;
        private bool runGAMOnExit;
        private bool isAlreadyInstalled;
        /// <summary>
        /// isDeploy and isUpdate are both false until CheckForExistingService or the user picks a
        /// mode; CheckDbExist and the ConfigSetupNextCommand predicate read them together.
        /// </summary>
        private bool isDeploy;
        private string existingDB;
        private bool isUpdate;
        private bool isBusy;
        private bool optionNotChosen;
        /// <summary>
        /// The configuration passed to the constructor. It is kept because opening the DATABASE tab
        /// reads its authentication settings again.
        /// </summary>
        private ServiceConfiguration preConf;

        public string OrganisationName
        {
            get => organisationName;
            set
            {
                // This overload names the property explicitly; the other setters let Set take the
                // caller's name.
                Set(nameof(OrganisationName), ref organisationName, value);
                // ValidateRegistration calls RegistrationNextCommand.RaiseCanExecuteChanged, so
                // the constructor creates that command before it assigns OrganisationName.
                ValidateRegistration();
            }
        }

        public string FirstName
        {
            get => firstName;
            set
            {
                Set(ref firstName, value);
                ValidateRegistration();
            }
        }

        public string LastName
        {
            get => lastName;
            set
            {
                Set(ref lastName, value);
                ValidateRegistration();
            }
        }

        public string RegistrationEmailAddress
        {
            get => registrationEmailAddress;
            set
            {
                Set(ref registrationEmailAddress, value);
                // ValidateRegistration runs before the throw, so IsRegistered is already false for
                // a badly formed address when the exception reaches the binding.
                ValidateRegistration();
                // The value is stored before the format check, so an invalid address is kept and
                // the binding shows the exception as a validation error.
                if (!string.IsNullOrEmpty(registrationEmailAddress) && !Regex.IsMatch(registrationEmailAddress, emailAddressFormatRegEx))
                {
                    throw new ArgumentException("Invalid email address format");
                }
            }
        }

        public string WindowsName
        {
            get => windowsName;
            set
            {
                Set(ref windowsName, value);
                // Only has an effect while sign-in is on and LogType is Windows; otherwise
                // ValidateUserAccounts ignores the Windows name.
                ValidateUserAccounts();
            }
        }

        public string LoginName
        {
            get => loginName;
            set
            {
                Set(ref loginName, value);
                // With sign-in on and LoginId chosen this can reach CheckUserExist, which may
                // throw; that exception leaves the setter before the try below and the binding
                // shows it as the validation error.
                ValidateUserAccounts();
                try
                {
                    
                    if (!string.IsNullOrEmpty(loginName) && !Regex.IsMatch(loginName, emailAddressFormatRegEx))
                    {
                        throw new ArgumentException("Invalid email address format");
                    }

                    // The flag is reset in finally, so a duplicate is reported only for the set
                    // that detected it.
                    if (isUserExist)
                    {
                        throw new ArgumentException(Resource.SameEmailMessageLabel);
                    }
                }
                finally
                {
                    isUserExist = false;
                }
            }
        }

        public string RegistrationAccountPassword
        {
            get => registrationAccountPassword;
            set
            {
                // The third argument makes MvvmLight also broadcast a PropertyChangedMessage
                // through its Messenger, on top of the usual PropertyChanged event.
                Set(ref registrationAccountPassword, value, true);
                ValidateUserAccounts();
            }
        }

        public string RegistrationAccountPasswordConfirmation
        {
            get => registrationAccountPasswordConfirmation;
            set
            {
                Set(ref registrationAccountPasswordConfirmation, value);
                ValidateUserAccounts();
            }
        }

        public RelayCommand RegistrationNextCommand { get; private set; }
        public RelayCommand AccountsNextCommand { get; private set; }
        public RelayCommand WindowClosingCommand { get; private set; }

        /// <summary>
        /// Set to true when IsDeploy becomes true. In the update path it decides whether
        /// SaveTheUser adds a first user.
        /// </summary>
        public bool IsNeedCreateNewUser
        {
            get => this.isNeedCreateNewUser;
            set => this.Set(ref isNeedCreateNewUser, value);
        }

        /// <summary>
        /// Set to true when IsUpdate becomes true; setting IsUpdate back to false does not clear
        /// it.
        /// </summary>
        public bool IsProceedExistingUser
        {
            get => this.isProceedExistingUser;
            set => this.Set(ref isProceedExistingUser, value);
        }

        public bool IsSignInEnabled
        {
            get => isSignInEnabled;
            set
            {
                Set(ref isSignInEnabled, value);
                // Turning sign-in on or off re-runs the account checks, and with sign-in off
                // AccountsNextCommand is enabled with no account details.
                ValidateUserAccounts();
            }
        }

        public LoginType LogType
        {
            get => logType;
            set
            {
                Set(ref logType, value);
                // Switching the login type re-validates with the other rule set, for example from
                // the email check on LoginName to the backslash check on WindowsName.
                ValidateUserAccounts();
            }
        }

        public bool IsRegistered
        {
            get => isRegistered;
            // Read by RegistrationNextCommand's CanExecute. The update path sets it to true
            // directly, because it skips the Registration page.
            set => Set(ref isRegistered, value);
        }

        /// <summary>
        /// Also refreshes RegistrationNextCommand, which reads IsRegistered.
        /// </summary>
        private bool ValidateRegistration()
        {
            // All four fields must be non-empty and the address must match; for example an empty
            // LastName makes it false whatever the others hold. The null test on
            // RegistrationEmailAddress comes first, so Regex.IsMatch never gets a null.
            IsRegistered = !string.IsNullOrEmpty(OrganisationName) && !string.IsNullOrEmpty(FirstName) &&
                           !string.IsNullOrEmpty(LastName) && !string.IsNullOrEmpty(RegistrationEmailAddress) &&
                           Regex.IsMatch(registrationEmailAddress, emailAddressFormatRegEx);

            // Without this the Next button would keep its old enabled state, because RelayCommand
            // does not watch IsRegistered by itself.
            RegistrationNextCommand.RaiseCanExecuteChanged();

            return IsRegistered;
        }

        public bool IsAccountsSpecified
        {
            get => isAccountsSpecified;
            // Read by AccountsNextCommand's CanExecute, together with IsSignInEnabled.
            set => Set(ref isAccountsSpecified, value);
        }

        public bool IsAccountsSet
        {
            get => isAccountsSet;
            set => Set(ref isAccountsSet, value);
        }

        /// <summary>
        /// Returns whether the Login page is complete and refreshes AccountsNextCommand. It runs
        /// from every setter on that page, so it may run many times while the user types.
        /// </summary>
        private bool ValidateUserAccounts()
        {
            if (IsSignInEnabled)
            {
                switch (LogType)
                {
                    case LoginType.LoginId:
                        if(!IsDeploy)
                        { 
                            // If CheckUserExist throws, this method ends here and
                            // IsAccountsSpecified keeps its previous value.
                            CheckUserExist();
                        }
                        IsAccountsSpecified = !string.IsNullOrEmpty(RegistrationAccountPassword)
                                              && !string.IsNullOrEmpty(RegistrationAccountPasswordConfirmation)
                                              && !string.IsNullOrEmpty(LoginName)
                                              && RegistrationAccountPassword ==
                                              RegistrationAccountPasswordConfirmation
                                              && Regex.IsMatch(LoginName, emailAddressFormatRegEx)
                                              && !isUserExist;
                        AccountsNextCommand.RaiseCanExecuteChanged();
                        break;
                    case LoginType.Windows:
                      var pattern = @"^.*(\\|/)";
                        IsAccountsSpecified = !string.IsNullOrEmpty(WindowsName) && Regex.IsMatch(WindowsName, pattern);
                        AccountsNextCommand.RaiseCanExecuteChanged();
                        break;
                }

                return IsAccountsSpecified;
            }
           
            // With sign-in off, no account details are needed and validation always succeeds.
            AccountsNextCommand.RaiseCanExecuteChanged();
            return true;
        }

        /// <summary>
        /// Computed on each read, with no cached value; the IsDeploy and IsUpdate setters raise
        /// PropertyChanged for it so bindings read it again.
        /// </summary>
        public bool IsDbExist => CheckDbExist();

        /// <summary>
        /// Trace: IsUpdate true and IsDeploy false tries the saved database; IsDeploy true and
        /// IsUpdate false returns true at the end with no probe.
        /// </summary>
        private bool CheckDbExist()
        {
            // Neither mode chosen, or both, counts as existing so that the Next button state does
            // not depend on a database probe.
            if (this.IsUpdate == this.IsDeploy)
            {
                return true;
            }

            if (this.IsUpdate)
            {
                SaveableConfiguration configuration = new SaveableConfiguration();
                // The Settings indexer throws KeyNotFoundException when the settings file has no
                // GAMDBContext key, which includes a missing or unreadable file.
                var optionsBuilder = new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>().UseSqlServer((configuration.Settings["GAMDBContext"] as string) ?? string.Empty);
               
                if (optionsBuilder != null)
                {
                    OBLAVIKGasAnalyserManagerContext context = new OBLAVIKGasAnalyserManagerContext(optionsBuilder.Options);
                    // CanConnect opens a real connection, and this getter is re-evaluated whenever
                    // CanExecute is queried.
                    if (context.Database.CanConnect())
                    {
                        return true;
                    }

                    return false;
                }

                return false;
            }

            return this.IsDeploy;
            
        }

        /// <summary>
        /// Throws when the login is already used in the configured database, or when that database
        /// cannot be reached. The exception surfaces through the property setter that triggered
        /// validation.
        /// </summary>
        private void CheckUserExist()
        {
            if(IsDeploy)
            {
                return;
            }

            // The settings file is read anew on each call, so a connection string saved by another
            // run is picked up at once.
            SaveableConfiguration configuration = new SaveableConfiguration();
            DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext> optionsBuilder = new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();

            if (!string.IsNullOrEmpty(LoginName))
            {
                // The Settings indexer throws when the GAMDBContext key is absent, so this method
                // can fail before any database call.
                var optionsBuilder1 = optionsBuilder.UseSqlServer((configuration.Settings["GAMDBContext"] as string) ?? String.Empty);


                if (optionsBuilder1 != null)
                {
                    OBLAVIKGasAnalyserManagerContext context = new OBLAVIKGasAnalyserManagerContext(optionsBuilder1.Options);

                    if (context.Database.CanConnect())
                    {
                        // Equals is translated to SQL, so case sensitivity follows the database
                        // collation.
                        if (context.Users.Any(u => u.LoginName.Equals(LoginName)))
                        {
                            isUserExist = true;
                            throw new ArgumentException(Resource.SameEmailMessageLabel);
                        }
                    }
                    else
                    {
                        // A saved connection string that cannot connect is reported with the
                        // database error text rather than a duplicate-login message.
                        throw new ArgumentException(Resource.DatabaseDoesNotExistErrorMessage);
                    }
                }
            }
        }

        public Country SelectedCountry
        {
            get => selectedCountry;
            // Its Code goes to the Identification row and the online registration; with no country
            // chosen those steps fail on a null reference.
            set => Set(ref selectedCountry, value);
        }

        public ICountryData Countries { get; set; }

        /// <summary>
        /// Supplied by the caller so the view model shows no dialog itself;
        /// ShowCertificatePathDialog is its only user here.
        /// </summary>
        private readonly IFileSelector fileSelector;

        public string ServiceDomain
        {
            get => serviceDomain;
            set
            {
                Set(ref serviceDomain, value);
                // Also used as the subject and DNS name of the generated server certificate and in
                // the saved Urls setting.
                SecurityNextCommand.RaiseCanExecuteChanged();
            }
        }

        public int ServicePort
        {
            get => servicePort;
            set
            {
                Set(ref servicePort, value);
                // A port of zero or below keeps SecurityNextCommand disabled.
                SecurityNextCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsNewServiceAccount
        {
            get => isNewServiceAccount;
            // The constructor and the user name setter set it from IsExistingAccount; leaving the
            // password box and ResetServiceLogin also change it.
            set => Set(ref isNewServiceAccount, value);
        }

        public string ServiceAccountUsername
        {
            get => serviceAccountUsername;
            set
            {
                Set(ref serviceAccountUsername, value);
                // Any change to the user name invalidates an earlier successful test, so Next
                // needs a new test.
                IsServiceCredentialsValid = TestOptionStates.NotTested;
                // With integrated runtime authentication, the database login is the service
                // account. A bare name becomes MACHINE\name, and ".\name" becomes MACHINE\name.
                if ((databaseRuntimeAuthentication != null) && (databaseRuntimeAuthentication.Name == "Integrated"))
                {
                    // Throws if the name is null while runtime authentication is Integrated.
                    string[] tokens = serviceAccountUsername.Split("\\");
                    string builtUserName = null;
                    if (tokens.Length == 1)
                    {
                        builtUserName = Environment.MachineName + "\\" + tokens[0];
                    }
                    else
                    {
                        if (tokens[0] == ".")
                            builtUserName = Environment.MachineName + "\\" + tokens[1];
                        else
                            builtUserName = serviceAccountUsername;
                        // Only the backing field is rewritten, so no change notification fires for
                        // the normalised name.
                        serviceAccountUsername = builtUserName;
                    }
                    // With a bare name such as svc the backing field keeps svc, while
                    // DatabaseRuntimeUsername gets HOST\svc built from the machine name.
                    DatabaseRuntimeUsername = builtUserName;
                    DatabaseRuntimePassword = serviceAccountPassword;
                    // Runs on the name as stored in the field, which is the normalised one unless
                    // the name had no backslash.
                    IsNewServiceAccount = !IsExistingAccount(serviceAccountUsername);
                }
                SecurityNextCommand.RaiseCanExecuteChanged();
             
            }
        }

        public string ServiceAccountPassword
        {
            get => serviceAccountPassword;
            set
            {
                    Set(ref serviceAccountPassword, value);
                    // Both results and the message are cleared, so a new password must pass the
                    // test again before Next is enabled.
                    IsServiceCredentialsValid = TestOptionStates.NotTested;
                    ServiceCheckMessage = string.Empty;
                    if ((databaseRuntimeAuthentication != null) && (databaseRuntimeAuthentication.Name == "Integrated"))
                    {
                        // Keeps the runtime login in step with the service account when the
                        // database is reached with Windows authentication.
                        DatabaseRuntimeUsername = serviceAccountUsername;
                        DatabaseRuntimePassword = serviceAccountPassword;
                    }
                    SecurityNextCommand.RaiseCanExecuteChanged();
               
            }
        }

        /// <summary>
        /// The getter returns ServiceAccountPassword, not the view field. Typing here also marks
        /// the account as existing.
        /// </summary>
        public string ServiceAccountPasswordView
        {
            get => ServiceAccountPassword;
            
            set
            {
                Set(ref serviceAccountPasswordView, value);
                // Going through the ServiceAccountPassword setter resets the test state and
                // mirrors the password to the runtime login.
                ServiceAccountPassword = value;
                IsNewServiceAccount = false;
            }
        }

        public TestOptionStates IsServiceCredentialsValid
        {
            get => isServiceCredentialsValid;
            // Its setter raises no command refresh, so code that changes it calls
            // SecurityNextCommand.RaiseCanExecuteChanged itself.
            set => Set(ref isServiceCredentialsValid, value);
        }

        public TestOptionStates IsServiceCheckMessage
        {
            get => isServiceCheckMessage;
            set => Set(ref isServiceCheckMessage, value);
        }

        public string ServiceCheckMessage
        {
            get => serviceCheckMessage;
            set => Set(ref serviceCheckMessage, value);
        }

        public RelayCommand TestServiceCredentials { get; private set; }

        public RelayCommand ResetCredentials { get; private set; }

        public bool IsUsingOwnCertificate
        {
            get => isUsingOwnCertificate;
            set
            {
                Set(ref isUsingOwnCertificate, value);
                // The two flags are kept as opposites: setting one clears the other, and the
                // equality check stops endless recursion.
                if (IsCreatingCertificate == value)
                {
                    // Trace: setting IsUsingOwnCertificate to true finds IsCreatingCertificate
                    // also true, sets it to false, and that inner setter sees
                    // IsUsingOwnCertificate true, not false, so it stops there.
                    IsCreatingCertificate = !value;
                }
                SecurityNextCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsCreatingCertificate
        {
            get => isCreatingCertificate;
            set
            {
                Set(ref isCreatingCertificate, value);
                if (IsUsingOwnCertificate == value)
                {
                    IsUsingOwnCertificate = !value;
                }
                SecurityNextCommand.RaiseCanExecuteChanged();
            }
        }

        public string CertificateThumbprint
        {
            get => this.certificateThumbprint;
            set
            {
                // Used by FindOwnCertificate to pick the certificate from the machine's personal
                // store when IsUsingOwnCertificate is true.
                Set(ref certificateThumbprint, value);
                SecurityNextCommand.RaiseCanExecuteChanged();
            }
        }

        public string ExportedCertificatePath
        {
            get => this.exportedCertificatePath;
            set
            {
                // The CA certificate is written here as a PFX file with FileMode.Create, replacing
                // any file already there.
                Set(ref exportedCertificatePath, value);
                SecurityNextCommand.RaiseCanExecuteChanged();
            }
        }

        public string PrivateKeyPassword
        {
            get => this.privateKeyPassword;
            set
            {
                // Passed to the certificate generator; the constructor fills it with a generated
                // 16-character password when none is configured.
                Set(ref privateKeyPassword, value);
                SecurityNextCommand.RaiseCanExecuteChanged();
            }
        }

        public RelayCommand SelectCertificateExportPathCommand { get; set; }

        public RelayCommand SecurityNextCommand { get; set; }

        /// <summary>
        /// Its first entry, Integrated, is the fallback whenever a configured authentication name
        /// is missing or not found.
        /// </summary>
        public SQLAuthenticationTypes SQLAuthenticationTypeList { get; set; }

        public bool IsNotSQLServerInstalledLocally
        {
            get => isNotSQLServerInstalledLocally;
            // Set once in the constructor from LocalSQLServers.
            set => Set(ref isNotSQLServerInstalledLocally, value);
        }

        public ObservableCollection<string> LocalSQLServers
        {
            get => localSQLServers;
            set => Set(ref localSQLServers, value);
        }

        public string DatabaseServer
        {
            get => databaseServerName;
            set
            {
                // Any change invalidates both credential tests and their messages, so the user
                // must test again before Next is enabled.
                Set(ref databaseServerName, value);
                DatabaseNextCommand.RaiseCanExecuteChanged();
                // The test button is enabled only for a non-blank server name.
                TestDatabaseCredentialsCommand.RaiseCanExecuteChanged();
                DatabaseServerErrorMessage = string.Empty;
                IsDeploymentCredentialsInvalid = false;
                IsRuntimeCredentialsInvalid = false;
                IsDeploymentCredentialsValid = false;
                IsRuntimeCredentialsValid = false;
            }
        }

        public string DatabaseServerErrorMessage
        {
            get => databaseServerErrorMessage;
            set => Set(ref databaseServerErrorMessage, value);
        }

        public string ConnectionString
        {
            get => connectionString;
            set => Set(ref connectionString, value);
        }

        public string DatabaseName
        {
            get => databaseName;
            set
            {
                Set(ref databaseName, value);
                TestDatabaseCredentialsCommand.RaiseCanExecuteChanged();
                // A new name clears the earlier not-unique result; only a new test can set it
                // again.
                DatabaseNameisNotUnique = false;
                DatabaseServerErrorMessage = string.Empty;
                IsDeploymentCredentialsInvalid = false;
                IsRuntimeCredentialsInvalid = false;
                IsDeploymentCredentialsValid = false;
                IsRuntimeCredentialsValid = false;
                DatabaseNextCommand.RaiseCanExecuteChanged();
            }
        }

        public SQLAuthenticationType DatabaseDeploymentAuthentication
        {
            get => databaseDeploymentAuthentication; set
            {
                // A null value throws at the IsPasswordRequired read just below.
                Set(ref databaseDeploymentAuthentication, value);
                
                IsDeploymentCredentialsInvalid = false;
                IsDeploymentCredentialsValid = false;
                // Only the Integrated type fills the user name and password; choosing SQL leaves
                // whatever the fields held.
                if (
                    !value.IsPasswordRequired
                )
                {
                    // The LocalSystem SID is translated, so the name is in the local OS language
                    // and not hard-coded.
                    SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                    // On an English system this yields NT AUTHORITY\SYSTEM.
                    NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
                    // Throws if serviceAccountUsername is null.
                    DatabaseDeploymentUsername = serviceAccountUsername.Contains("\\LocalSystem")?account.Value: serviceAccountUsername;
                    DatabaseDeploymentPassword =serviceAccountPassword;
                }
            }
        }
        public string DatabaseDeploymentUsername
        {
            get => databaseDeploymentUsername;
            set => Set(ref databaseDeploymentUsername, value);
        }

        public string DatabaseDeploymentPassword
        {
            get => databaseDeploymentPassword;
            set => Set(ref databaseDeploymentPassword, value);
        }

        public bool IsDeploymentCredentialsInvalid
        {
            get => isDeploymentCredentialsInvalid;
            set => Set(ref isDeploymentCredentialsInvalid, value);
        }

        public bool IsDeploymentCredentialsValid
        {
            get => isDeploymentCredentialsValid;
            set => Set(ref isDeploymentCredentialsValid, value);
        }

        public bool DatabaseNameisNotUnique
        {
            get => databaseNameisNotUnique;
            // True when sys.databases already holds a database of that name; it keeps
            // DatabaseNextCommand disabled.
            set => Set(ref databaseNameisNotUnique, value);
        }

        public SQLAuthenticationType DatabaseRuntimeAuthentication
        {
            get => databaseRuntimeAuthentication; set
            {
                // A null value throws at the IsPasswordRequired read just below.
                Set(ref databaseRuntimeAuthentication, value);
               
                if (
                    !value.IsPasswordRequired
                )
                {
                    SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                    NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
                    // From here on, ServiceAccountUsername and ServiceAccountPassword changes are
                    // also copied to the runtime login, because their setters check this field.
                    DatabaseRuntimeUsername = serviceAccountUsername.Contains("\\LocalSystem") ? account.Value : serviceAccountUsername;
                    DatabaseRuntimePassword = serviceAccountPassword;
                }
            }
        }
        public string DatabaseRuntimeUsername
        {
            get => databaseRuntimeUsername;
            set => Set(ref databaseRuntimeUsername, value);
        }

        public string DatabaseRuntimePassword
        {
            get => databaseRuntimePassword;
            set => Set(ref databaseRuntimePassword, value);
        }

        public bool IsRuntimeCredentialsInvalid
        {
            get => isRuntimeCredentialsInvalid;
            set => Set(ref isRuntimeCredentialsInvalid, value);
        }

        public bool IsRuntimeCredentialsValid
        {
            get => isRuntimeCredentialsValid;
            set => Set(ref isRuntimeCredentialsValid, value);
        }

        public bool IsDatabaseReady
        {
            get => isDatabaseReady;
            // Written by ValidateDatabasePage each time DatabaseNextCommand's CanExecute is
            // queried, and read by StartConfigurationCommand's CanExecute.
            set => Set(ref isDatabaseReady, value);
        }

        /// <summary>
        /// Replaced by the progress label while a configuration run is active.
        /// </summary>
        private string startButtonText = Resource.StartButtonTextLabel;

        public string StartButtonText
        {
            get => startButtonText;
            set => Set(ref startButtonText, value);
        }

        private string startText = Resource.StartTextLabel;

        public string StartText
        {
            get => startText;
            set => Set(ref startText, value);
        }

        public bool IsVisibleStartButton
        {
            get => isVisibleStartButton;
            // The finally blocks of both configuration paths hide Start after a successful run and
            // leave it shown after a failed one.
            set => Set(ref isVisibleStartButton, value);
        }

        public bool IsVisibleCloseButton
        {
            get => isVisibleCloseButton;
            set => Set(ref isVisibleCloseButton, value);
        }

        public bool ShowCheckBoxes
        {
            get => showCheckBoxes;
            // True only while a configuration run is active, when the progress flags such as
            // IsSQLOK and IsDatabaseInstalled are shown.
            set => Set(ref showCheckBoxes, value);
        }

        public RelayCommand TestDatabaseCredentialsCommand { get; private set; }

        public RelayCommand DatabaseNextCommand { get; private set; }

        public RelayCommand StartConfigurationCommand { get; private set; }

        /// <summary>
        /// Runs as DatabaseNextCommand's CanExecute and updates IsDatabaseReady as a side effect,
        /// so Start follows the Database page too.
        /// </summary>
        private bool ValidateDatabasePage()
        {
            // An Integrated login needs no user name or password; a SQL login needs both, for the
            // deployment and the runtime login each.
            IsDatabaseReady = IsRuntimeCredentialsValid && IsDeploymentCredentialsValid && !DatabaseNameisNotUnique
                                           && !string.IsNullOrEmpty(DatabaseName)
                                           && !string.IsNullOrEmpty(DatabaseServer)
                                           && ((databaseRuntimeAuthentication.Name == "Integrated")
                                           || (!string.IsNullOrEmpty(databaseRuntimeUsername) &&
                                           !string.IsNullOrEmpty(databaseRuntimePassword)))
                                           && ((databaseDeploymentAuthentication.Name == "Integrated")
                                           || (!string.IsNullOrEmpty(databaseDeploymentUsername) &&
                                           !string.IsNullOrEmpty(databaseDeploymentPassword)));
            // For example both tests passed, a unique name, a server, and Integrated for both
            // logins returns true with no user names filled.
            return IsDatabaseReady;
        }

        /// <summary>
        /// Always enabled; it leads from the Support page to the final SETUP page.
        /// </summary>
        public RelayCommand SupportNextCommand { get; private set; }

        public string SupportName
        {
            get => supportedName;
            // Trim runs before storing, and a null value stays null through the ?. operator.
            set => Set(ref supportedName, value?.Trim());
        }

        public string SupportPhoneNumber
        {
            get => supportPhoneNumber;
            set => Set(ref supportPhoneNumber, value?.Trim());
        }

        public string SupportEmailAddress
        {
            get => supportEmailAddress;
            set
            {
                Set(ref supportEmailAddress, value?.Trim());
                if (!string.IsNullOrEmpty(supportEmailAddress) &&
                    !Regex.IsMatch(supportEmailAddress, emailAddressFormatRegEx))
                {
                    throw new ArgumentException("Invalid email address format");
                }
            }
        }
        
        public RelayCommand ConfigSetupNextCommand { get; private set; }
        
        public object CurrentTab
        {
            get => currentTab;
            set
            {
                Set(ref currentTab, value);
                // Compares by reference. This works for the string literals assigned in this
                // class, but may not for an equal string from elsewhere.
                if (currentTab == (object)"DATABASE")
                {
                    SQLAuthenticationType databaseDeploymentauthType = null;
                    // A missing installation setting falls back to the first list entry,
                    // Integrated.
                    if (preConf.SQLInstallationAuthentication != null)
                    {
                        databaseDeploymentauthType = SQLAuthenticationTypeList.Find(preConf.SQLInstallationAuthentication.Name);
                    }
                     
                    // Each time the DATABASE tab opens, both authentication choices are reset from
                    // the configuration and the derived user names are written again, replacing
                    // any earlier choice on that page.
                    DatabaseDeploymentAuthentication = databaseDeploymentauthType ?? SQLAuthenticationTypeList[0];


                    // SQLRunTimeAuthentication is not null-checked, unlike the installation
                    // setting.
                    SQLAuthenticationType databaseRuntimeAuthType = SQLAuthenticationTypeList.Find(preConf.SQLRunTimeAuthentication.Name);

                    DatabaseRuntimeAuthentication = databaseRuntimeAuthType ?? SQLAuthenticationTypeList[0];

                }
            }
        }

        public bool IsReadyToSetup
        {
            get => isReadyToSetup;
            // Set once a path reaches its last page before Start.
            set => Set(ref isReadyToSetup, value);
        }

        public string DeploymentLog
        {
            get => deploymentLog;
            // Mostly replaced whole; a failed logon right is appended with +=, and success sets
            // the final message with the service URL.
            set => Set(ref deploymentLog, value);
        }

        public bool IsConfigurationRunning
        {
            get => isConfigurationRunning;
            // CanCloseApplication reads it, so Close stays disabled while a run is active.
            set => Set(ref isConfigurationRunning, value);
        }

        public bool IsConfigurationFinishedOK
        {
            get => isConfigurationFinishedOK;
            // StartConfigurationCommand's CanExecute reads its field, so Start stays disabled
            // after a successful run.
            set => Set(ref isConfigurationFinishedOK, value);
        }

        public bool IsInstallationRegistered
        {
            get => this.isRegistrationRegistered;
            // True only when both the database and the service registration return SUCCEEDED.
            set => this.Set(ref isRegistrationRegistered, value);
        }

        public bool IsServiceConfigured
        {
            get => isServiceConfigured;
            set => Set(ref isServiceConfigured, value);
        }

        public bool IsSQLOK
        {
            get => isSQLOK;
            set => Set(ref isSQLOK, value);
        }

        public bool IsDatabaseInstalled
        {
            get => isDatabaseInstalled;
            set => Set(ref isDatabaseInstalled, value);
        }

        public bool IsDatabaseConfigured
        {
            get => isDatabaseConfigured;
            set => Set(ref isDatabaseConfigured, value);
        }

        public bool IsSchemaUpdated
        {
            get => isSchemaUpdated;
            set => Set(ref isSchemaUpdated, value);
        }

        public bool IsServiceRunning
        {
            get => isServiceRunning;
            set => Set(ref isServiceRunning, value);
        }

        public bool RunGAMOnExit
        {
            get => runGAMOnExit;
            // Starts as true in the constructor; CloseApplication reads its field to decide
            // whether to launch the client.
            set => Set(ref runGAMOnExit, value);
        }

        public RelayCommand CloseAppCommand { get; set; }

        public bool IsAlreadyInstalled
        {
            get => isAlreadyInstalled;
            // Set by CheckForExistingService once the local registration has been read.
            set => Set(ref isAlreadyInstalled, value);
        }

        public bool IsDeploy
        {
            get => isDeploy;
            set
            {
                // Switching to deploy marks a new user as needed; switching away does not clear
                // that flag.
                Set(ref isDeploy, value);
                if (this.isDeploy)
                {
                    this.IsNeedCreateNewUser = true;
                }

                this.ConfigSetupNextCommand.RaiseCanExecuteChanged();
                // Makes bindings read IsDbExist again, which probes the database when only update
                // is chosen.
                this.RaisePropertyChanged(nameof(this.IsDbExist));
            }
        }

        public string ExistingDB
        {
            get => existingDB;
            // Shows the saved Data Source and Initial Catalog of the earlier install.
            set => Set(ref existingDB, value);
        }

        public bool IsUpdate
        {
            get => isUpdate;
            set
            {
                Set(ref isUpdate, value);
                if (this.isUpdate)
                {
                    this.IsProceedExistingUser = true;
                }

                this.ConfigSetupNextCommand.RaiseCanExecuteChanged();
                this.RaisePropertyChanged(nameof(this.IsDbExist));
            }
        }

        public bool IsBusy
        {
            get => isBusy;
            set => Set(ref isBusy, value);
        }

        public bool OptionNotChosen
        {
            get => optionNotChosen;
            // True while an existing install waits for the user to pick deploy or update.
            set => Set(ref optionNotChosen, value);
        }

        /// <summary>
        /// Seeds the wizard from preConfig; the commands are created before the property
        /// assignments whose setters raise them.
        /// </summary>
        public MainWindowViewModel(IConfiguration cfg, ICountryData countries,
            ServiceConfiguration preConfig, IFileSelector fileSelector)
        {
            preConf = preConfig;
            UManager = new UserManager();
            // GetValue returns null when the key is absent, and the null is only noticed when the
            // management client is created during deployment.
            this.OBLAVIKSoftwareServiceUrl = cfg.GetValue<string>("OBLAVIKSoftwareManagementServer");
            this.OBLAVIKSoftwareServiceKey = cfg.GetValue<string>("OBLAVIKSoftwareManagementServerKey");
            SQLAuthenticationTypeList = new SQLAuthenticationTypes();
            Countries = countries;
            this.fileSelector = fileSelector;
            IsReadyToSetup = false;
            // The client is launched on close by default.
            RunGAMOnExit = true;
            // Deploy goes to registration. Update skips registration by marking it done and going
            // straight to login.
            ConfigSetupNextCommand = new RelayCommand(
                () =>
                {
                    // The button is enabled for deploy, or for update when IsDbExist's probe
                    // reaches the saved database, and that probe runs on every CanExecute query.
                    if (this.IsDeploy)
                    {
                        this.CurrentTab = "REGISTRATION";
                    }
                    else
                    {
                        this.CurrentTab = "LOGIN";
                        this.IsRegistered = true;
                    }
                    this.OptionNotChosen = false;
                },
                () => this.IsDeploy || (this.IsUpdate && this.IsDbExist));
            
            RegistrationNextCommand = new RelayCommand(
                () =>
                {
                    this.CurrentTab = "LOGIN";
                    
                }
                ,
                () => IsRegistered);

            // Enabled with complete account details or with sign-in off.
            AccountsNextCommand = new RelayCommand(
                () => this.CurrentTab = "SERVICE",
                () => IsAccountsSpecified||(IsSignInEnabled==false));

            // Closing the window starts the service when it is installed and stopped, even if no
            // configuration run took place.
            WindowClosingCommand =
                new RelayCommand
                (StartService);
            
            TestServiceCredentials = new RelayCommand
            (
                () => PerformServiceLoginTest()
            );

            // Sets the password on the existing account and re-applies the service logon, stopping
            // the service while it does so.
            ResetCredentials = new RelayCommand
            (
                () => ResetServiceLogin()
            );

            SupportNextCommand = new RelayCommand(
                () => this.CurrentTab = "SETUP", () => true);

            // Enabled only when a server name has been entered.
            TestDatabaseCredentialsCommand = new RelayCommand(
                () => { PerformDatabaseCredentialsTest(); },
                () => !string.IsNullOrWhiteSpace(DatabaseServer));

            SelectCertificateExportPathCommand = new RelayCommand(
                () => ShowCertificatePathDialog());

            SecurityNextCommand = new RelayCommand(
                () =>
                {
                   
                    // Update skips the Database and Support pages; Start is then enabled by
                    // IsUpdate and does not need IsDatabaseReady.
                    if (this.IsDeploy)
                    {
                        CurrentTab = "DATABASE";
                    }
                    else
                    {
                        this.CurrentTab = "UPDATE";
                        IsReadyToSetup = true;
                        StartConfigurationCommand.RaiseCanExecuteChanged();
                    }
                },
                () =>
                {
                     // Next needs a port above zero, a non-blank domain and a passed credential
                     // test.
                     return servicePort > 0 && !string.IsNullOrWhiteSpace(serviceDomain) &&
                               IsServiceCredentialsValid == TestOptionStates.Passed;
                });

            // Set first so later validation of LoginName and WindowsName uses the LoginId rules.
            LogType = LoginType.LoginId;
            // These setters call ValidateRegistration, which needs RegistrationNextCommand,
            // created above.
            OrganisationName = preConfig.OrganisationName;
            FirstName = preConfig.FirstName;
            LastName = preConfig.LastName;
            
            // A badly formed address in preConfig makes the setter throw, and with it the
            // constructor.
            RegistrationEmailAddress = preConfig.EmailAddress;
            // LoginName is set after LogType, so its validation runs with LoginId rules.
            // IsSignInEnabled is still false here, so no database lookup happens.
            LoginName = preConfig.EmailAddress??"";
            WindowsName = Environment.UserDomainName + "\\" + Environment.UserName;
            SupportName = preConfig.SupportName;
            // A badly formed address here makes the constructor throw as well.
            SupportEmailAddress = preConfig.SupportEmail;
            SupportPhoneNumber = preConfig.SupportPhone;

            // The default host name is the machine name plus the DNS domain; with no domain it
            // ends in a bare dot.
            string defaultServiceDomain = Dns.GetHostName() + "." + IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // For example host PC1 in domain corp.local gives PC1.corp.local.
            ServiceDomain = preConfig.ServiceDomain ?? defaultServiceDomain;
            // A configured port of zero leaves the Service page's Next disabled until the user
            // enters one.
            ServicePort = preConfig.ServicePort;
            // The setter also sets IsCreatingCertificate to the opposite value, so one of the two
            // modes is always chosen.
            IsUsingOwnCertificate = preConfig.UseOwnCertificate;
            if (IsUsingOwnCertificate)
            {
                IsCreatingCertificate = false;
                CertificateThumbprint = preConfig.CertificateThumbprint;
            }
            else
            {
                ExportedCertificatePath = preConfig.ExportedCertificatePath;
                PrivateKeyPassword = preConfig.PrivateKeyPassword ?? 
                                     PasswordGenerator.Generate(16);
            }

            // Sign-in starts off, so the password setters below make ValidateUserAccounts return
            // true without a database lookup.
            IsSignInEnabled = false;
            RegistrationAccountPassword = preConfig.RegistrationPassword;
            RegistrationAccountPasswordConfirmation = preConfig.RegistrationPassword;
            // Null when the configured country code is not found.
            SelectedCountry = Countries.FindCountry(preConfig.CountryCode);
            
            ServiceAccountUsername = preConfig.ServiceAccount;
            // Run again after the setter, because the setter only checks the account when runtime
            // authentication is Integrated, and that has not been set yet.
            IsNewServiceAccount = !IsExistingAccount(preConfig.ServiceAccount);
            // A new account with no configured password gets a generated 16-character password.
            if (IsNewServiceAccount && string.IsNullOrEmpty(preConfig.ServicePassword))
            {
                // The generated password is later set on the account that CreateNewUser makes
                // during configuration.
                ServiceAccountPassword = PasswordGenerator.Generate(16);
            }
            else
            {
                ServiceAccountPassword = preConfig.ServicePassword;
            }
            // Refreshes AccountsNextCommand after all Login page fields are in place.
            ValidateUserAccounts();

            IsRuntimeCredentialsInvalid = false;
            IsRuntimeCredentialsValid = false;
            // All four test flags start false, so the Database page needs a fresh test.
            IsDeploymentCredentialsInvalid = false;
            // This writes the field directly, so no change notification is raised.
            isDeploymentCredentialsValid = false;

            // Created after the property setters above have already run. DatabaseServer and
            // DatabaseName are set only after this point because their setters use this command.
            DatabaseNextCommand = new RelayCommand(
                () =>
                {
                    CurrentTab = "SUPPORT";
                    IsReadyToSetup = true;
                    StartConfigurationCommand.RaiseCanExecuteChanged();
                },
                () => ValidateDatabasePage());

            // Enabled only while no configuration run is active and none has finished
            // successfully.
            StartConfigurationCommand = new RelayCommand(
                () => PerformConfiguration(),
                () => !isConfigurationFinishedOK && (IsDatabaseReady || IsUpdate) &&
                      (configurationTask == null || configurationTask.IsCompleted));

            // Reads the SQL Server instance names from the registry once; the list is not
            // refreshed later.
            LocalSQLServers = GetLocalSQLServerInstallations();
            IsNotSQLServerInstalledLocally = !LocalSQLServers.Any();
            // The DatabaseServer setter needs both DatabaseNextCommand and
            // TestDatabaseCredentialsCommand, created above.
            DatabaseServer = preConfig.SQLServerInstance;
            // Overrides the line above. When nothing is configured, "." is chosen if any local
            // instance exists.
            DatabaseServer = string.IsNullOrEmpty(preConfig.SQLServerInstance)
                ? (LocalSQLServers.Any() ? "." : "")
                : preConfig.SQLServerInstance;
            // The setter clears earlier test results, which none exist yet.
            DatabaseName = preConfig.DatabaseName;
            SQLAuthenticationType databaseDeploymentauthnType = null;
            if (preConfig.SQLInstallationAuthentication != null)
            {
                databaseDeploymentauthnType = SQLAuthenticationTypeList.Find(preConfig.SQLInstallationAuthentication.Name);
            }
            // The setter copies the service account into the deployment login when the type is
            // Integrated, so ServiceAccountUsername must already be set.
            DatabaseDeploymentAuthentication = databaseDeploymentauthnType ?? SQLAuthenticationTypeList[0];


            // A null SQLRunTimeAuthentication in preConfig throws here, before the null-coalescing
            // fallback can apply.
            SQLAuthenticationType databaseRuntimeAuthnType = SQLAuthenticationTypeList.Find(preConfig.SQLRunTimeAuthentication.Name) ;

            DatabaseRuntimeAuthentication = databaseRuntimeAuthnType ?? SQLAuthenticationTypeList[0];

            // Close is enabled only while no configuration run is active.
            CloseAppCommand = new RelayCommand(
                () => CloseApplication(),
                () => CanCloseApplication());

            // Not awaited. The tab and mode are set whenever the registration read completes,
            // which can be after the constructor returns.
            CheckForExistingService();

            // Start is shown and Close hidden until a run ends.
            IsVisibleStartButton = true;
            IsVisibleCloseButton = false;
        }

        /// <summary>
        /// Only a readable GAM2_SERVICE local registration counts as an existing install; any error
        /// while reading it is treated as a first install.
        /// </summary>
        public async Task CheckForExistingService()
        {
            bool regfound = false;
            // Keyed by the same application id that deployment writes, so a finished or partial
            // deploy shows here on the next launch.
            LocalRegistration registration = new LocalRegistration("GAM2_SERVICE");
            try
            {
                // ReadAsync returning null or throwing both count as no earlier install.
                RegistrationInformation regInfo = await registration.ReadAsync();
                regfound = regInfo != null;
            }
            catch
            {

            }

            if (!regfound)
            {
                this.IsAlreadyInstalled = false;
                // Setting IsDeploy also sets IsNeedCreateNewUser and refreshes
                // ConfigSetupNextCommand.
                this.IsDeploy = true;
                this.IsUpdate = false;
                this.CurrentTab = "REGISTRATION";
            }
            else
            {
                SaveableConfiguration configuration = new SaveableConfiguration();
                // Throws if the GAMDBContext setting is not a valid connection string, and the
                // constructor never observes that fault.
                SqlConnectionStringBuilder sqlconn =
                    new SqlConnectionStringBuilder(configuration.Settings["GAMDBContext"] as string);
                // For example a saved string for .\SQLEXPRESS and catalog GAM shows "Data Source:
                // .\SQLEXPRESS - Catalog: GAM".
                this.ExistingDB = "Data Source: "+ sqlconn.DataSource + " - Catalog: " + sqlconn.InitialCatalog;
                this.IsAlreadyInstalled = true;
                this.OptionNotChosen = true;
                // The user then chooses deploy or update on the CONFIGSETUP page.
                this.CurrentTab = "CONFIGSETUP";
            }
 
        }

        private void ShowCertificatePathDialog()
        {
            string fileName = this.fileSelector.Select("Choose path to save certificate", "Personal Information Interchange|*.pfx|All files|*.*");
            // A cancelled or blank choice leaves the current path in place.
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                this.ExportedCertificatePath = fileName;
            }

        }

        /// <summary>
        /// Brings an existing database up to date in the update path, then grants the runtime login
        /// its roles.
        /// </summary>
        private async Task ApplyDBUpdates()
        {
            SaveableConfiguration configuration = new SaveableConfiguration();
            var optionsBuilder = new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();
            // Uses the connection string saved by the earlier install; a missing GAMDBContext key
            // throws at the indexer.
            optionsBuilder.UseSqlServer(configuration.Settings["GAMDBContext"] as string);

           OBLAVIKGasAnalyserManagerContext context =  new OBLAVIKGasAnalyserManagerContext(optionsBuilder.Options);

           // First() throws when SystemData is empty, so an update needs a database that already
           // holds a version row.
           SystemData system = context.SystemData.First();
           // The scripts and UpdateList.txt are read from resources embedded in this program,
           // addressed with backslash paths.
           var assembly = new Microsoft.Extensions.FileProviders.EmbeddedFileProvider(Assembly.GetExecutingAssembly());
           List<string> dbUpdatess = new List<string>();
           using (Stream stream = assembly.GetFileInfo("Resources\\DBUpdates\\UpdateList.txt").CreateReadStream())
           {
               // UpdateList.txt is split on commas and on newlines. Each entry has the form
               // "number:resourceFile", and entries run in file order.
               dbUpdatess = new StreamReader(stream).ReadToEnd().Split(new string[] { ",", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            
            foreach (var updates in dbUpdatess)
            {
                int i = 0;
                // An entry without a ':' has no values[1], so the lookup of its script would throw
                // and stop all later updates.
                string[] values = updates.Split(':');
                // An entry whose part before the colon is not a whole number is skipped without
                // running anything.
                if (Int32.TryParse(values[0], out i))
                {
                    // Each script whose key is greater than or equal to the stored Dbversion runs.
                    // With Dbversion 3, the entries keyed 3, 4 and so on run, and those keyed 1
                    // and 2 are skipped.
                    if (system.Dbversion <= i)
                    {
                        using (Stream stream = assembly.GetFileInfo("Resources\\DBUpdates\\" + values[1]).CreateReadStream())
                        {
                            TextReader datareader = new StreamReader(stream);
                            // The whole script is sent as one command, so it cannot use GO
                            // separators between batches.
                            context.Database.ExecuteSqlRaw(datareader.ReadToEnd());
                        }
                            
                    }
                }
            }
            // Reached only after every selected script ran; any script error propagates to the
            // update path's catch.
            IsSchemaUpdated = true;
            await CreateDbLoginIfNeededAndUpdateRoles(context);
        }

        /// <summary>
        /// Adds the installation record and a first user to the saved database during an update,
        /// and puts that user in System Administrators when that group exists.
        /// </summary>
        private async Task SaveTheUser()
        {
            SaveableConfiguration configuration = new SaveableConfiguration();
            var optionsBuilder = new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();
            optionsBuilder.UseSqlServer(configuration.Settings["GAMDBContext"] as string);
            OBLAVIKGasAnalyserManagerContext context = new OBLAVIKGasAnalyserManagerContext(optionsBuilder.Options);
           
            // Fresh ids each time, so every call adds a new Identification row rather than
            // changing an earlier one.
            Guid creatingUserId = Guid.NewGuid();
            Guid databaseInstallationId = Guid.NewGuid();

            Guid serviceInstallationId = Guid.NewGuid();

            DateTime creationTimeStamp = DateTime.UtcNow;

            // Null contact fields are stored as null, while null organisation becomes an empty
            // string.
            context.Identification.Add(new Identification()
            {
                Id = databaseInstallationId,
                CreatedByUserId = creatingUserId,
                TimeCreated = creationTimeStamp,
                ServiceId = serviceInstallationId,
                OrganisationName = organisationName??string.Empty,
                Address1 ="(not provided)",
                Address2 = "(not provided)",
                Address3 = "(not provided)",
                CountryIsocode = this.SelectedCountry.Code,
                PostalCode = "(not provided)",
                SupportPhone = supportPhoneNumber,
                SupportEmail = supportEmailAddress,
                SupportName = supportedName,
                IsRegistered = true
            });

            if (IsSignInEnabled == true)
            {
                string psw = "";
                if (logType == LoginType.LoginId)
                {
                    // Only a LoginId user gets an encoded password; a Windows user is stored with
                    // an empty password.
                    psw = UManager.EncodePW(RegistrationAccountPassword);
                }
                context.Users.Add(new Users()
                {
                    LoginName = logType == LoginType.LoginId ? loginName : windowsName,
                    FirstName = firstName ?? "N/A",
                    LastName = lastName ?? "N/A",
                    MobilePhone = "N/A",
                    Id = creatingUserId,
                    IdentityProvider = (int)logType,
                    IsPasswordExpired = false,
                    Password = psw,
                    PasswordExpiryTime = DateTime.MaxValue,
                    TimeCreatedUtc = DateTime.UtcNow
                });
            }
            else
            {
                // The placeholder user lets the database hold a creator for the installation when
                // sign-in is off.
                context.Users.Add(new Users()
                {
                    LoginName = "nosignin",
                    FirstName = "N/A",
                    LastName = "N/A",
                    MobilePhone = "N/A",
                    Id = creatingUserId,
                    IsPasswordExpired = false,
                    IdentityProvider = 1,
                    Password = "",
                    PasswordExpiryTime = DateTime.MaxValue,
                    TimeCreatedUtc = DateTime.UtcNow
                });
            }

            // The group is added only if it exists. In the deploy path, First() throws instead
            // when the group is missing.
            var adminGroup = context.Groups.Where(securityGroup => securityGroup.Name == "System Administrators");
            if (adminGroup.Any())
            {
                context.GroupMembers.Add(new GroupMembers()
                {
                    GroupId = adminGroup.First().Id,
                    MemberId = creatingUserId,
                    MemberType = 0,
                    Id = context.GroupMembers.Count()
                });
            }

            // One save commits the installation row, the user and the membership together.
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Runs synchronously on the thread that invokes the command, and directory calls block it
        /// until they finish.
        /// </summary>
        private void PerformServiceLoginTest()
        {
            try
            {
                // The finally below clears IsBusy on every exit, including the early returns.
                IsBusy = true;
                IsServiceCheckMessage = TestOptionStates.NotTested;
                // When the service is not installed there is nothing to reconfigure, so the
                // credentials count as passed without any test.
                if (!App.IsServiceInstalled)
                {
                    IsServiceCredentialsValid = TestOptionStates.Passed;
                    SecurityNextCommand.RaiseCanExecuteChanged();
                    return;
                }

                bool existingLocalAccount = false;

                void ApplyLocalMachineIfNeeded()
                {
                    if (!serviceAccountUsername.Contains("\\"))
                    {
                        // Goes through the property setter, so with Integrated runtime
                        // authentication the name is further rewritten, for example svc to .\svc
                        // and then to HOST\svc.
                        ServiceAccountUsername = ".\\" + serviceAccountUsername;
                    }
                }

                ApplyLocalMachineIfNeeded();
                // Trace: HOST\svc splits into HOST and svc, and .\svc into . and svc.
                var tokens = ServiceAccountUsername.Split("\\");
                // tokens[1] exists only because ApplyLocalMachineIfNeeded has just ensured a
                // backslash. A name like "a\b\c" still yields more tokens, and only the first two
                // are read.
                if (tokens[1].ToLower() == "localsystem")
                {
                    // The names are compared lowercased: localsystem, local system, localservice
                    // and network service.
                    existingLocalAccount = true;
                }

                if (tokens[1].ToLower() == "local system")
                {
                    existingLocalAccount = true;
                }

                if (tokens[1].ToLower() == "localservice")
                {
                    existingLocalAccount = true;
                }

                if (tokens[1].ToLower() == "network service")
                {
                    existingLocalAccount = true;
                }

                // Virtual "NT SERVICE\..." accounts and the built-in accounts have no password to
                // check, so they pass straight away.
                if (tokens[0].ToUpper() == "NT SERVICE")
                {
                    existingLocalAccount = true;
                }

                if (!existingLocalAccount)
                {

                    // Trace: tokens . or HOST select the local machine; any other prefix such as
                    // CORP selects the domain.
                    using (PrincipalContext pc = new PrincipalContext(tokens[0] == "." || tokens[0] == Environment.MachineName ? ContextType.Machine : ContextType.Domain))
                    {
                        // Checks the field value, which the setter may have normalised above.
                        if (!IsExistingAccount(serviceAccountUsername))
                        {
                            try
                            {
                                // forTestOnly is true here, so CreateNewUser creates the account
                                // and then removes it; this only proves that the name and password
                                // are accepted.
                                CreateNewUser(serviceAccountUsername, ServiceAccountPassword, true);
                            }
                            catch (Exception e)
                            {
                                // This HRESULT is swallowed silently: the method returns with no
                                // message, and the state stays as it was.
                                if (e.HResult != -2147022672)
                                {
                                    ServiceCheckMessage = e.Message;
                                    IsServiceCredentialsValid = TestOptionStates.NotTested;
                                    IsServiceCheckMessage = TestOptionStates.Failed;
                                }
                          
                                // This return skips the SecurityNextCommand refresh at the end of
                                // the method.
                                return;
                            }
                            
                            // A new account counts as passed once creating and removing it
                            // succeeded.
                            IsServiceCredentialsValid = TestOptionStates.Passed;

                        }
                        
                        else if (PasswordGenerator.ValidatePassword(ServiceAccountPassword, 16))
                        {
                            // ResetServiceLogin sets the password on the account before validating
                            // it, so this check passes whenever setting the password succeeded.
                            ResetServiceLogin();

                            // Validates with the bare user name against the context chosen above.
                            var result = pc.ValidateCredentials(tokens[1], ServiceAccountPassword);
                            IsServiceCredentialsValid = result ? TestOptionStates.Passed : TestOptionStates.Failed;
                        }
                        else
                        {
                            // An existing account whose password
                            // PasswordGenerator.ValidatePassword rejects fails without any change
                            // to the account.
                            IsServiceCredentialsValid = TestOptionStates.Failed;
                        }
                    }
                }
                else
                {
                    // Built-in accounts are configured without a password.
                    ServiceAccountPassword = "";

                    IsServiceCredentialsValid = TestOptionStates.Passed;
                }
            }
            catch (Exception exc)
            {
                // Any other failure, such as a directory or service error, marks the test failed
                // and shows its message.
                IsServiceCredentialsValid = TestOptionStates.Failed;
                ServiceCheckMessage = exc.Message;
                IsServiceCheckMessage = TestOptionStates.Failed;
                return;
            }
            finally
            {
                IsBusy = false;
            }

            // Reached only when the try block did not return, so Next re-queries after a full
            // test.
            SecurityNextCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Re-applies the current password to the account and the service; errors while setting the
        /// password are swallowed by UpdatePasswordForServiceUser.
        /// </summary>
        private void ResetServiceLogin()
        {
            IsNewServiceAccount = true;
            UpdatePasswordForServiceUser(ServiceAccountUsername,ServiceAccountPassword,false);
            // Its result is not read; a failure shows through the IsServiceCredentialsValid and
            // ServiceCheckMessage values it sets.
            AssignLogonAsAService(ServiceAccountUsername, ServiceAccountPassword);
        }

        private ObservableCollection<string> GetLocalSQLServerInstallations()
        {
            ObservableCollection<string> localServers = new ObservableCollection<string>();
            // The native and WOW6432Node views are both read, so an instance listed in both
            // appears twice.
            var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");

            if (key != null)
            {

                // Each value name is an instance name; for example SQLEXPRESS becomes
                // .\SQLEXPRESS.
                var instances = key.GetValueNames();
                // Microsoft SQL Server instance names.
                foreach (string instance in instances)
                {
                    // The default instance is addressed by "." alone; named instances use
                    // ".\name".
                    if (instance == "MSSQLSERVER")
                    {
                        localServers.Add(".");
                    }
                    else
                    {
                        localServers.Add($".\\{instance}");
                    }
                }
                key.Close();
            }

            var key64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            if (key64 != null)
            {
                var instances = key64.GetValueNames();
                // Microsoft SQL Server instance names.
                foreach (string instance in instances)
                {
                    if (instance == "MSSQLSERVER"  )
                    {
                        localServers.Add(".");
                    }
                    else
                    {
                        localServers.Add($".\\{instance}");
                    }
                }
                key64.Close();
            }


            return localServers;
        }

        /// <summary>
        /// Tests two logins in turn against master and records each result; the second test runs
        /// whatever the first found.
        /// </summary>
        private void PerformDatabaseCredentialsTest()
        {
            IsRuntimeCredentialsValid = false;
            IsDeploymentCredentialsValid = false;
            DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext> optionsBuilder =
                new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();
            // Built fresh each time from the page fields, so earlier test settings do not carry
            // over.
            SqlConnectionStringBuilder sqlConnectionString = new SqlConnectionStringBuilder();
            sqlConnectionString.DataSource = DatabaseServer;
            // Unencrypted, as the code was written for (the library's default before 4.0): a server with its own certificate takes it.
            sqlConnectionString.Encrypt = false;
            // Master is opened with the deployment credentials to check the server version,
            // whether the name is free, and the right to create databases.
            sqlConnectionString.IntegratedSecurity = (DatabaseDeploymentAuthentication.Name == "Integrated");
            // With SQL authentication an empty user name or password is left out of the string,
            // and the login then fails on the server.
            if (!sqlConnectionString.IntegratedSecurity)
            {
                if (!string.IsNullOrEmpty(databaseDeploymentUsername))
                {
                    sqlConnectionString.UserID = databaseDeploymentUsername;
                }

                if (!string.IsNullOrEmpty(databaseDeploymentPassword))
                {
                    sqlConnectionString.Password = databaseDeploymentPassword;
                }
            }
            else
            {
                // Trusted_Connection is a synonym of Integrated Security in this builder, so this
                // writes the same setting again.
                sqlConnectionString["Trusted_Connection"] = true;
            }

            // master is used because the target database may not exist yet.
            sqlConnectionString.InitialCatalog = "master";
            optionsBuilder.UseSqlServer(sqlConnectionString.ToString());
            DatabaseServerErrorMessage = string.Empty;
            IsDeploymentCredentialsInvalid = IsRuntimeCredentialsInvalid = false;
            // First to test the login/permissions of the "deploy" authentication.
            try
            {
                OBLAVIKGasAnalyserManagerContext context =
                    new OBLAVIKGasAnalyserManagerContext(optionsBuilder.Options);

                // The connection is opened here and kept open for the raw commands below.
                context.Database.OpenConnection();
                // For example a product version of 15.0.2000.5 parses to major version 15 and
                // passes.
                Version actual = new Version(context.ExecuteQuery<SecName>("SELECT SERVERPROPERTY('productversion') as Name").First().Name);
                // Major version 12 or higher passes. A lower version only sets the message, and
                // the permission check below can still mark the credentials valid.
                if(actual.Major >= 12)
                {
                    IsDeploymentCredentialsInvalid = false;
                    IsDeploymentCredentialsValid = true;
                }
                else
                {
                    DatabaseServerErrorMessage = "SQL Server 2016 or later is required";
                }

                // The EF context's open connection is reused, so the commands below run with the
                // deployment login.
                SqlConnection conn = (SqlConnection)context.Database.GetDbConnection();
                using (SqlCommand cmd =
                    new SqlCommand("SELECT database_id FROM sys.databases WHERE Name = @databaseName",
                        conn))
                {
                    // When DatabaseName is null, DBNull is sent, so the comparison matches no row.
                    cmd.Parameters.AddWithValue("@databaseName", (object)DatabaseName ?? DBNull.Value);
                    object result = cmd.ExecuteScalar();
                    int dbnameexists = 0;
                    if (result != null)
                    {
                        int.TryParse(result.ToString(), out dbnameexists);
                    }

                    // For example a database_id of 7 means the name is taken and Next stays
                    // disabled.
                    DatabaseNameisNotUnique = dbnameexists > 0;
                }
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT has_perms_by_name(null, null, 'CREATE ANY DATABASE')",
                    conn))
                {
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();
                    }
                    using (var res = cmd.ExecuteReader(CommandBehavior.SingleResult))
                    {
                        if (res.Read())
                        {
                            // has_perms_by_name returns 1 when the permission is held; NULL counts
                            // as not held.
                            if ((res.IsDBNull(0)?0:res.GetInt32(0)) == 1)
                            {
                                IsDeploymentCredentialsInvalid = false;
                                IsDeploymentCredentialsValid = true;
                            }
                            else
                            {
                                DatabaseServerErrorMessage = "Can't create databases with these credentials";
                                IsDeploymentCredentialsInvalid = true;
                                IsDeploymentCredentialsValid = false;
                            }
                        }
                        else
                        {
                            DatabaseServerErrorMessage = "Unexpected response: no data returned";
                            IsDeploymentCredentialsInvalid = true;
                            IsDeploymentCredentialsValid = false;
                        }
                    }
                }
            }
            catch (SqlException sqlExc)
            {
                // Error 18456 is a failed login.
                if (sqlExc.Number == 18456) // The credentials provided do not hold a valid login on that server.
                {
                    IsDeploymentCredentialsInvalid = true;
                }
                else
                {
                    DatabaseServerErrorMessage = sqlExc.Message;
                }
            }
            catch (Exception exc)
            {
                // Non-SQL failures, such as a version string that does not parse, also mark the
                // deployment credentials invalid.
                IsDeploymentCredentialsInvalid = true;
                DatabaseServerErrorMessage = exc.Message;
            }

            // Then test that the "runtime" authentication holds a valid login on that server.
            optionsBuilder = new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();
            // A fresh builder, so the deployment login's user and password cannot leak into the
            // runtime test.
            sqlConnectionString = new SqlConnectionStringBuilder();
            sqlConnectionString.DataSource = DatabaseServer;
            sqlConnectionString.Encrypt = false;
            sqlConnectionString.IntegratedSecurity = (DatabaseRuntimeAuthentication.Name == "Integrated");
            if (!sqlConnectionString.IntegratedSecurity)
            {
                if (!string.IsNullOrEmpty(databaseRuntimeUsername))
                {
                    sqlConnectionString.UserID = databaseRuntimeUsername;
                }

                if (!string.IsNullOrEmpty(databaseRuntimePassword))
                {
                    sqlConnectionString.Password = databaseRuntimePassword;
                }
            }
            else
            {
                sqlConnectionString["Trusted_Connection"] = true;
            }

            sqlConnectionString.InitialCatalog = "master";
             optionsBuilder.UseSqlServer(sqlConnectionString.ToString());

            try
            {
                OBLAVIKGasAnalyserManagerContext context =
                    new OBLAVIKGasAnalyserManagerContext(optionsBuilder.Options);

                // For runtime credentials, only the ability to log in is tested.
                context.Database.OpenConnection();
                IsRuntimeCredentialsInvalid = false;
                // Opening the connection is the whole runtime test; no permission is checked.
                IsRuntimeCredentialsValid = true;

            }
            catch (SqlException sqlExc)
            {
                if (sqlExc.Number == 18456) // The credentials provided do not hold a valid login on that server.
                {
                    IsRuntimeCredentialsInvalid = true;
                }
                else
                {
                    DatabaseServerErrorMessage = sqlExc.Message;
                }
            }
            catch (Exception exc)
            {
                IsRuntimeCredentialsInvalid = true;
                DatabaseServerErrorMessage = exc.Message;
            }

            // Next re-queries ValidateDatabasePage, which reads the flags set above.
            DatabaseNextCommand.RaiseCanExecuteChanged();
        }
        
        /// <summary>
        /// Null until the first Start; StartConfigurationCommand's CanExecute reads it too.
        /// </summary>
        private Task configurationTask = null;

        private void PerformConfiguration()
        {
            // A new run starts only when no earlier run exists or the earlier one has finished;
            // otherwise only the command states refresh.
            if (configurationTask == null || (configurationTask != null && configurationTask.IsCompleted))
            {
                if (this.IsUpdate)
                {
                    // Task.Run with an async delegate returns a task that finishes when the whole
                    // async method has finished, not at its first await.
                    this.configurationTask = Task.Run(() => this.PerformConfigurationUpdateAsync());
                }
                else
                {
                    this.configurationTask = Task.Run(() => PerformConfigurationDeployAsync());
                }

                // The continuation marshals to the dispatcher because the work runs on a pool
                // thread, while commands must re-query on the UI thread. It follows the run's own task,
                // which Start's CanExecute needs completed, so a failed run can be started again.
                this.configurationTask.ContinueWith(r => Application.Current.Dispatcher.Invoke(() => { this.CloseAppCommand.RaiseCanExecuteChanged(); this.StartConfigurationCommand.RaiseCanExecuteChanged(); }));
            }

            // Close stays disabled from here until the run's finally clears this flag.
            IsConfigurationRunning = true;
            DatabaseNextCommand.RaiseCanExecuteChanged();
            CloseAppCommand.RaiseCanExecuteChanged();
            StartConfigurationCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Runs on a pool thread. Steps run in order: service account, logon right, certificates,
        /// CA export, schema updates, optional first user, settings, service start; a failure in
        /// any step stops the rest.
        /// </summary>
        private async Task PerformConfigurationUpdateAsync()
        {
            this.IsBusy = true;
            this.IsConfigurationFinishedOK = false;
            this.StartText = Resource.ProgressLabel;
            this.StartButtonText = Resource.ProgressButtonTextLabel;
            this.ShowCheckBoxes = true;
            try
            {
                

                if (!IsExistingAccount(ServiceAccountUsername))
                {
                    // The account is created with the password from the Service page.
                    CreateNewUser(ServiceAccountUsername, ServiceAccountPassword, false);
                }

                if (!AssignLogonAsAService(ServiceAccountUsername, ServiceAccountPassword))
                {
                    this.DeploymentLog += string.Format(Resource.FailedAssignLogonMessage, ServiceAccountUsername);
                    // This return still runs the finally, which shows Start again and leaves the
                    // run marked not finished OK.
                    return;
                }

                // Filled through ref by CreateCertificateAuthorityCertificate and then used to
                // sign the server certificate.
                AsymmetricKeyParameter key = null;
                // An own certificate is the one of that thumbprint in the machine's store; else a CA and
                // a server certificate are made, and the CA is exported for the clients.
                X509Certificate2 caCert = IsUsingOwnCertificate ? null :
                    SSLGenerator.CreateCertificateAuthorityCertificate($"CN=GAMServiceCA", PrivateKeyPassword, ref key);

                // The CA goes to the machine's trusted root store, so this machine trusts the
                // server certificate it signs.
                if (caCert != null) SSLGenerator.AddCertificateToSpecifiedStore(caCert, StoreName.Root, StoreLocation.LocalMachine);
                // FindOwnCertificate throws when the thumbprint is not found, and the catch below
                // reports that.
                X509Certificate2 cert = IsUsingOwnCertificate ? FindOwnCertificate() :
                    SSLGenerator.CreateSelfSignedCertificateBasedOnCertificateAuthorityPrivateKey(ServiceDomain,
                        $"CN=GAMServiceCA", key, PrivateKeyPassword);
                // A non-zero result means the server certificate could not be placed in the
                // GAMSoft store for the service account, and configuration stops.
                int storeResult = SSLGenerator.AddCertificateToSpecifiedStore(cert, "GAMSoft",
                    StoreLocation.LocalMachine,
                    ServiceAccountUsername);
                if (storeResult != 0)
                {
                    this.IsConfigurationFinishedOK = false;
                    this.IsConfigurationRunning = false;
                    this.DeploymentLog = string.Format(Resource.TLSCertificateGenerationFailedMessage, ServiceDomain, storeResult);
                    // The command is raised on the dispatcher because this method runs on a pool
                    // thread.
                    Application.Current.Dispatcher.Invoke(() => DatabaseNextCommand.RaiseCanExecuteChanged());
                    return;

                }

                // The CA certificate is exported as PFX to the chosen path, overwriting any
                // existing file there.
                if (caCert != null)
                {
                    // The CA certificate holds no private key, so the exported file carries only
                    // the public certificate.
                    var rawData = caCert.Export(X509ContentType.Pfx);
                    using (BinaryWriter writer =
                        new BinaryWriter(new FileStream(ExportedCertificatePath, FileMode.Create,
                            FileAccess.Write)))
                    {
                        writer.Write(rawData);
                        writer.Close();
                    }
                }

                this.IsServiceConfigured = true;
                // Schema scripts run against the connection string saved by the earlier install,
                // not the one entered on this page.
                await ApplyDBUpdates();
                if (this.IsNeedCreateNewUser)
                {
                    // The update has no Registration page: the new user's country is the one the
                    // installation was registered with.
                    this.SelectedCountry = this.SelectedCountry ?? Countries.FindCountry((await new LocalRegistration("GAM2_SERVICE").ReadAsync()).User.CountryCode);
                    await this.SaveTheUser();
                }

                // The connection string is built from the page fields. On update it is passed on,
                // but SaveConfiguration writes it only when deploying.
                SqlConnectionStringBuilder csBuilder = CreateBuilder();
                SaveConfiguration(csBuilder);

                // Starts the service only when it is installed and stopped.
                StartService();
                this.IsConfigurationFinishedOK = true;
            }
            catch (Exception exc)
            {
                // The log gets the message and stack trace, plus the inner exception's message
                // when there is one.
                this.DeploymentLog = exc.Message + ":" + exc.StackTrace.ToString();
                if (exc.InnerException != null)
                {
                    this.DeploymentLog = this.DeploymentLog + "\n" + exc.InnerException.Message;
                }

                this.IsConfigurationFinishedOK = false;
                this.IsConfigurationRunning = false;
                this.IsBusy = false;
                return;
            }
            finally
            {
                // Runs after a return or the catch as well: only a run that got to its end is finished
                // OK, and Start stays offered after a failure.
                this.IsVisibleStartButton = !this.IsConfigurationFinishedOK;
                this.IsVisibleCloseButton = true;
                this.StartText = string.Format(Resource.CompleteLabel, this.IsConfigurationFinishedOK);
                this.ShowCheckBoxes = false;
                this.IsConfigurationRunning = false;
                this.IsBusy = false;
            }
            // Reached only on success, because each return inside the try leaves the method after
            // the finally.
            this.DeploymentLog = string.Format(Resource.SucceededMessage, $"https://{ServiceDomain}:{ServicePort}");
        }

        /// <summary>
        /// Runs on a pool thread. Registers the installation, prepares the service account and
        /// certificates, deploys the database package, seeds its first rows, grants the runtime
        /// login, saves settings and starts the service.
        /// </summary>
        private async Task PerformConfigurationDeployAsync()
        {
            this.IsBusy = true;
            this.IsConfigurationFinishedOK = false;
            this.StartText = Resource.ProgressLabel;
            this.StartButtonText = Resource.ProgressButtonTextLabel;
            this.ShowCheckBoxes = true;
            DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext> contextBuilder =
                new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();

            // Holds the deployment login and DatabaseName as its catalog; the package, the seed
            // rows and the role grants all use it.
            SqlConnectionStringBuilder csBuilder = CreateBuilder();

            contextBuilder.UseSqlServer(csBuilder.ConnectionString);
            
            // The same ids go into the online registration and the seeded rows, linking the two.
            Guid creatingUserId = Guid.NewGuid();
            Guid databaseInstallationId = Guid.NewGuid();

            Guid serviceInstallationId = Guid.NewGuid();

            DateTime creationTimeStamp = DateTime.UtcNow;

            try
            {
                RegisteredUser user = new RegisteredUser()
                {
                    CountryCode = SelectedCountry.Code,
                    EmailAddress = this.registrationEmailAddress,
                    FirstName = this.firstName,
                    LastName = this.lastName,
                    UserID = creatingUserId,
                    OrganisationName = this.organisationName
                };

                ComputerInfo computerInfo = new ComputerInfo()
                {
                    ComputerName = Environment.MachineName,
                    OS = Environment.OSVersion.VersionString
                };

                // The database registration uses the fixed version text 1, while the service
                // registration uses the program's informational version.
                RegistrationInformation databaseRegInfo = new RegistrationInformation()
                {
                    InstallationId = databaseInstallationId,
                    ApplicationId = "GAM2_DATABASE",
                    InstallTimeUTC = DateTime.UtcNow,
                    ServiceInstallationId = serviceInstallationId,
                    Version = "1",
                    ComputerInfo = computerInfo,
                };

                RegistrationInformation serviceReg = new RegistrationInformation()
                {
                    ApplicationId = "GAM2_SERVICE",
                    InstallTimeUTC = creationTimeStamp,
                    Version = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion,
                    ComputerInfo = computerInfo,
                    InstallationId = serviceInstallationId,
                    User = user,
                };
                // Built from the server URL and key read in the constructor.
                OBLAVIKSoftwareManagementClient appService = new OBLAVIKSoftwareManagementClient(OBLAVIKSoftwareServiceUrl, OBLAVIKSoftwareServiceKey);
                LocalRegistration localRegistration = new LocalRegistration("GAM2_SERVICE");
                // The local registration is written before the online registration.
                // CheckForExistingService looks for this record, so the next launch offers update even
                // if the deploy below fails.
                await localRegistration.WriteAsync(serviceReg);

                // Set up before the two registration calls that use it.
                appService.InitialiseHttp();

                // A failed call throws to the catch below, stopping the deploy before any account
                // or database work.
                var dbregresult = await appService.RegisterInstallationAsync(databaseRegInfo);
                var regResult = await appService.RegisterInstallationAsync(serviceReg);
                // Registration counts only if both the database and the service registration succeed.
                this.IsInstallationRegistered = regResult.Value==SMRequestResult.SUCCEEDED && dbregresult.Value == SMRequestResult.SUCCEEDED;

                if (!IsExistingAccount(ServiceAccountUsername))
                {
                    CreateNewUser(ServiceAccountUsername, ServiceAccountPassword, false);
                }

                // Stops the service and changes its logon account; a false result stops the
                // deploy.
                if (!AssignLogonAsAService(ServiceAccountUsername, ServiceAccountPassword))
                {
                    this.DeploymentLog += string.Format(Resource.FailedAssignLogonMessage, ServiceAccountUsername);
                    return;
                }

                AsymmetricKeyParameter key = null;
                // An own certificate is the one of that thumbprint in the machine's store; else a CA and
                // a server certificate are made, and the CA is exported for the clients.
                X509Certificate2 caCert = IsUsingOwnCertificate ? null :
                    SSLGenerator.CreateCertificateAuthorityCertificate($"CN=GAMServiceCA", PrivateKeyPassword, ref key);

                if (caCert != null) SSLGenerator.AddCertificateToSpecifiedStore(caCert, StoreName.Root, StoreLocation.LocalMachine);
                X509Certificate2 cert = IsUsingOwnCertificate ? FindOwnCertificate() :
                    SSLGenerator.CreateSelfSignedCertificateBasedOnCertificateAuthorityPrivateKey(ServiceDomain,
                        $"CN=GAMServiceCA", key, PrivateKeyPassword);
                int storeResult = SSLGenerator.AddCertificateToSpecifiedStore(cert, "GAMSoft",
                    StoreLocation.LocalMachine,
                    ServiceAccountUsername);
                if (storeResult != 0)
                {
                    this.IsConfigurationFinishedOK = false;
                    this.IsConfigurationRunning = false;
                    this.DeploymentLog = string.Format(Resource.TLSCertificateGenerationFailedMessage, ServiceDomain, storeResult);
                    // Returns before any database work, and the finally shows Start again for
                    // another try.
                    return;
                    
                }

                if (caCert != null)
                {
                    var rawData = caCert.Export(X509ContentType.Pfx);
                    using (BinaryWriter writer =
                        new BinaryWriter(new FileStream(ExportedCertificatePath, FileMode.Create,
                            FileAccess.Write)))
                    {
                        writer.Write(rawData);
                        writer.Close();
                    }
                }

                this.IsServiceConfigured = true;

                // Created now, but used only after the package has deployed the database.
                OBLAVIKGasAnalyserManagerContext gamDb = new OBLAVIKGasAnalyserManagerContext(contextBuilder.Options);

                // The package file path comes from App.DacPacPath.
                Microsoft.SqlServer.Dac.DacPackage package =
                    Microsoft.SqlServer.Dac.DacPackage.Load(App.DacPacPath);
                Microsoft.SqlServer.Dac.DacServices services =
                    new Microsoft.SqlServer.Dac.DacServices(csBuilder.ConnectionString);
                Microsoft.SqlServer.Dac.DacDeployOptions options = new Microsoft.SqlServer.Dac.DacDeployOptions();
                // These options are never passed to Deploy, so the call runs with its defaults.
                options.CreateNewDatabase = true;
                // Set before Deploy, so it marks reaching the server, not a finished deploy.
                this.IsSQLOK = true;
                // The third argument is upgradeExisting=false, so deploying to a database that
                // already exists fails.
                services.Deploy(package, DatabaseName, false);

                this.IsDatabaseInstalled = true;

                gamDb.Identification.Add(new Identification()
                {
                    Id = databaseInstallationId,
                    CreatedByUserId = creatingUserId,
                    TimeCreated = creationTimeStamp,
                    ServiceId = serviceInstallationId,
                    OrganisationName = OrganisationName,
                    Address1 = "(not provided)",
                    Address2 = "(not provided)",
                    Address3 = "(not provided)",
                    CountryIsocode = SelectedCountry.Code,
                    PostalCode = "(not provided)",
                    SupportPhone = supportPhoneNumber,
                    SupportEmail = supportEmailAddress,
                    SupportName = supportedName,
                    IsRegistered = (dbregresult.Value == SMRequestResult.SUCCEEDED)
                });

                gamDb.Clients.Add(new Clients()
                {
                    ApplicationId = "GAM2_SERVICE",
                    DeviceName = Environment.MachineName,
                    InstallTimeUtc = creationTimeStamp,
                    LastAccessedUtc = creationTimeStamp,
                    Os = Environment.OSVersion.VersionString,
                    InstallationId = serviceInstallationId,
                    ClientVersion = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion,
                    Status = regResult.Value== SMRequestResult.SUCCEEDED ? 1:0
                });

                if (IsSignInEnabled == true)
                {
                    string psw = "";
                    if(logType == LoginType.LoginId)
                    {
                       
                            // Only a LoginId user gets an encoded password; a Windows user keeps
                            // an empty one.
                            psw = UManager.EncodePW(RegistrationAccountPassword);
                       
                    }

                    
                    gamDb.Users.Add(new Users()
                    {
                        LoginName = logType == LoginType.LoginId ? loginName :windowsName,
                        FirstName = firstName,
                        LastName = lastName,
                        MobilePhone = "N/A",
                        Id = creatingUserId,
                        IdentityProvider = (int)logType,
                        IsPasswordExpired = false,
                        Password = psw,
                        PasswordExpiryTime = DateTime.MaxValue,
                        TimeCreatedUtc = DateTime.UtcNow
                    });
                }
                else
                {
                    gamDb.Users.Add(new Users()
                    {
                        LoginName = "nosignin",
                        FirstName = "N/A",
                        LastName = "N/A",
                        MobilePhone = "N/A",
                        Id = creatingUserId,
                        IsPasswordExpired = false,
                        IdentityProvider = 1,
                        Password = "",
                        PasswordExpiryTime = DateTime.MaxValue,
                        TimeCreatedUtc = DateTime.UtcNow
                    });
                }
                

                    // First() throws if the deployed schema lacks this group or the MasterCfg
                    // secured object; the whole deploy then goes to the catch.
                    Groups group = gamDb.Groups.Where(securityGroup => securityGroup.Name == "System Administrators").First();
                gamDb.GroupMembers.Add(new GroupMembers()
                {
                    GroupId = group.Id,
                    MemberId = creatingUserId,
                    MemberType = 0
                });

                // Gives the administrators group write permission on the MasterCfg secured object.
                SecuredObjects obj = gamDb.SecuredObjects.Where(securedObject => securedObject.ObjectId == @"MasterCfg").First();
                gamDb.ObjectPermissions.Add(new ObjectPermissions()
                {
                    ObjectId = obj.Id,
                    PermittedObjectId = group.Id,
                    Write = true,
                    TimeCreatedUtc = DateTime.UtcNow
                });

                // A single save commits every row added above.
                await gamDb.SaveChangesAsync();
                
                // Roles are granted before settings are saved, so a failure here leaves the
                // settings file unchanged and the service not started.
                await CreateDbLoginIfNeededAndUpdateRoles(gamDb);
                // Deploy writes the runtime connection string and the service URL settings here.
                SaveConfiguration(csBuilder);
                this.IsDatabaseConfigured = true;
                StartService();
                this.IsConfigurationFinishedOK = true;
            }
            catch (Exception exc)
            {
                this.DeploymentLog = exc.Message + ":" + exc.StackTrace.ToString();
                if (exc.InnerException != null)
                {
                    this.DeploymentLog = this.DeploymentLog + "\n" + exc.InnerException.Message;
                }

                this.IsConfigurationFinishedOK = false;
                this.IsConfigurationRunning = false;
                this.IsBusy = false;
                return;
            }
            finally
            {
                this.IsVisibleStartButton = !this.IsConfigurationFinishedOK;
                this.IsVisibleCloseButton = true;
                this.StartText = string.Format(Resource.CompleteLabel, this.IsConfigurationFinishedOK);
                this.ShowCheckBoxes = false;
                this.IsConfigurationRunning = false;
                this.IsBusy = false;
            }
            this.DeploymentLog = string.Format(Resource.SucceededMessage, $"https://{ServiceDomain}:{ServicePort}");
        }

        /// <summary>
        /// Builds the deployment connection to the target database from the Database page fields.
        /// </summary>
        private SqlConnectionStringBuilder CreateBuilder()
        {
            SqlConnectionStringBuilder csBuilder = new SqlConnectionStringBuilder();
            csBuilder.DataSource = DatabaseServer;
            // Unencrypted, as the Test's strings: the runtime string saved from it carries this to the service.
            csBuilder.Encrypt = false;
            
            // For example server ., Integrated, and DatabaseName GAM give Data Source ., Initial
            // Catalog GAM and Integrated Security true with no user or password.
            csBuilder.IntegratedSecurity = (DatabaseDeploymentAuthentication.Name == "Integrated");
            if (!csBuilder.IntegratedSecurity)
            {
                // Empty SQL user names or passwords are left out of the string.
                if (!string.IsNullOrEmpty(databaseDeploymentUsername))
                {
                    csBuilder.UserID = databaseDeploymentUsername;
                }

                if (!string.IsNullOrEmpty(databaseDeploymentPassword))
                {
                    csBuilder.Password = databaseDeploymentPassword;
                }
            }
            else
            {
                csBuilder["Trusted_Connection"] = true;
            }

            csBuilder.InitialCatalog = DatabaseName;
            return csBuilder;
        }

        private void SaveConfiguration(SqlConnectionStringBuilder csBuilder)
        {
            // Loads the current settings so that keys not written below keep their saved values.
            SaveableConfiguration configuration = new SaveableConfiguration();

            // The builder holds the deployment login; the service connects with the runtime one.
            csBuilder = new SqlConnectionStringBuilder(csBuilder.ConnectionString);
            csBuilder.Remove("User ID");
            csBuilder.Remove("Password");
            // Integrated runtime authentication gives a string with no user or password.
            csBuilder.IntegratedSecurity = (DatabaseRuntimeAuthentication.Name == "Integrated");
            if (!csBuilder.IntegratedSecurity)
            {
                csBuilder.UserID = databaseRuntimeUsername ?? string.Empty;
                csBuilder.Password = databaseRuntimePassword ?? string.Empty;
            }
            
            // The indexer throws for a key the builder does not know; Trusted_Connection is a
            // recognised synonym, so it returns a value even when it was never set.
            var integratedSecurity = csBuilder["Trusted_Connection"].ToString();

            DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext> contextBuilder = new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();

            bool userExist = false;
            string dbLoginName = string.Empty;

            // A local copy that can become nosignin below without changing the LoginName property.
            string loginName = LoginName;

            if (!this.IsDeploy)
            {
                var optionsBuilder = contextBuilder.UseSqlServer((configuration.Settings["GAMDBContext"] as string) ?? String.Empty);

                if (optionsBuilder != null)
                {
                    OBLAVIKGasAnalyserManagerContext context = new OBLAVIKGasAnalyserManagerContext(optionsBuilder.Options);

                    // Any row other than the nosignin placeholder counts as a real user.
                    if (context.Users.Any(u => u.LoginName != "nosignin"))
                    {
                        userExist = true;
                    }

                    // Takes the first row as the database returns it, without any ordering.
                    dbLoginName = context.Users.FirstOrDefault()?.LoginName;
                }
            }

            if (IsDeploy)
            {
               
               if (csBuilder.IntegratedSecurity && (!(string.IsNullOrEmpty(integratedSecurity)))&& bool.Parse(integratedSecurity) == true)
                {
                    // An explicit Trusted_Connection=yes is appended to the integrated-security
                    // connection string before it is saved.
                    configuration.Settings["GAMDBContext"] = csBuilder.ToString()+";Trusted_Connection=yes;";
                }
                else
                {
                    configuration.Settings["GAMDBContext"] = csBuilder.ToString();
                }
            }

            // Both runs issue the certificate for ServiceDomain, so both save where the service listens.
            configuration.Settings["Urls"] = string.Format("https://{0}:{1}", ServiceDomain, ServicePort);
            configuration.Settings["https_port"] = string.Format("{0}", ServicePort);
            configuration.Settings["ServiceDomain"] = ServiceDomain;

            if(!IsDeploy && !IsSignInEnabled)
            {
                loginName = "nosignin";
            }

            var loginNameExist = configuration.Settings.ContainsKey("LoginName");
            // If no LoginName setting exists yet, the login of the first user in the database is
            // used as the fallback.
            var values = new Dictionary<string, object>() { { "LoginName", !loginNameExist?dbLoginName:configuration.Settings["LoginName"]} };

            // When updating with sign-in off and a real user already present, the existing SignIn
            // and LoginName values are kept, so earlier settings are not overwritten by
            // "nosignin".
            configuration.Settings["SignIn"] = (!this.IsDeploy) && (loginName == "nosignin") && userExist? configuration.Settings["SignIn"]:this.IsSignInEnabled;
            // Both SignIn and LoginName use the same test, so they are either both kept or both
            // replaced.
            configuration.Settings["LoginName"] = (!this.IsDeploy) && (loginName == "nosignin") && userExist ? values["LoginName"] : LoginName;
            // Writes the whole dictionary back, keeping other keys read from the file.
            configuration.Save();
        }

        /// <summary>
        /// The own certificate: the one of CertificateThumbprint in the machine's personal store.
        /// </summary>
        private X509Certificate2 FindOwnCertificate()
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                // The third argument false means expired or untrusted certificates with that
                // thumbprint also match.
                return store.Certificates.Find(X509FindType.FindByThumbprint, CertificateThumbprint ?? string.Empty, false)
                    .OfType<X509Certificate2>().FirstOrDefault() ?? throw new InvalidOperationException("No certificate with thumbprint " + CertificateThumbprint);
            }
        }

        private static string QuoteSqlIdentifier(string name)
        {
            // Only doubles closing brackets; callers add the surrounding brackets themselves.
            return (name ?? string.Empty).Replace("]", "]]");
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Only doubles single quotes; callers add the surrounding quotes themselves.
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Makes sure the runtime login exists on the server and as a user in the database, then
        /// adds it to three roles; deploy and update both call it.
        /// </summary>
        private async Task CreateDbLoginIfNeededAndUpdateRoles(OBLAVIKGasAnalyserManagerContext gamDb)
        {
            // Closing brackets are doubled so the name stays inside a bracketed identifier; for
            // example a]b becomes a]]b and the statement reads [a]]b].
            string runtimeLogin = QuoteSqlIdentifier(this.DatabaseRuntimeUsername);
            string database = QuoteSqlIdentifier(this.databaseName);
            // Single quotes are doubled so the name stays inside the string literal; for example
            // O'Neil is sent as 'O''Neil'.
            if (gamDb.ExecuteQuery<SecName>("SELECT name FROM master.sys.server_principals WHERE name = '" + EscapeSqlLiteral(this.DatabaseRuntimeUsername) + "'").Count == 0)
            {
                // FROM WINDOWS creates a Windows login, so the runtime user name must name a
                // Windows account such as HOST\svc.
                await gamDb.Database.ExecuteSqlRawAsync("USE [" + database + "]; CREATE LOGIN [" + runtimeLogin + "] FROM WINDOWS WITH DEFAULT_DATABASE=[" + database + "]");
            }

            // CREATE USER runs in whatever database the context's connection is using. Any
            // SqlException is swallowed here, not only one for an existing user.
            try
            {
                // The connection's database comes from its connection string, which is the target
                // database for deploy and the saved one for update.
                await gamDb.Database.ExecuteSqlRawAsync("CREATE USER [" + runtimeLogin + "]");
            }
            catch (SqlException)
            {
                // The user probably already exists.
            }

            // The three ALTER ROLE statements share one catch, so if the first one throws, the two
            // after it are skipped.
            try
            {
                // AppServiceRole must exist in the database; the package or update scripts are
                // expected to have created it.
                await gamDb.Database.ExecuteSqlRawAsync("ALTER ROLE [AppServiceRole] ADD MEMBER [" + runtimeLogin + "]");
                await gamDb.Database.ExecuteSqlRawAsync("ALTER ROLE [db_datawriter] ADD MEMBER [" + runtimeLogin + "]");
                await gamDb.Database.ExecuteSqlRawAsync("ALTER ROLE [db_datareader] ADD MEMBER [" + runtimeLogin + "]");
            }
            catch (SqlException)
            {
                // The user is probably already a member of that role.
            }
        }

        private bool CanCloseApplication()
        {
           
            // Close stays disabled while a configuration run is active.
            return !IsConfigurationRunning;
        }

        private void CloseApplication()
        {
            // The window is closed first, then the tray client is launched.
            Application.Current.MainWindow.Close();
            // When the user turned the option off, only the window closes.
            if (runGAMOnExit)
            {
                string trayApplicationProcessFile = "";
                try
                {
                    // The client program is expected in a sibling "Client" folder next to this
                    // program's folder.
                    trayApplicationProcessFile =Path.Combine(Directory.GetParent(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)).FullName,"Client")+"/OBLAVIK.Melletor.GasAnalyserManager.Client.exe";
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(trayApplicationProcessFile) { UseShellExecute = true });
                }
                catch (Exception)
                {
                    // Any failure to start, such as a missing file, is shown with the path that
                    // was tried.
                    System.Windows.MessageBox.Show(trayApplicationProcessFile + " not found");
                }               
            }
        }


        private bool IsExistingAccount(string serviceAccount)
        {
            
            // A null name throws here before any directory call.
            string[] tokens = serviceAccount.Split("\\");
            // Trace: svc gives the machine name and svc; CORP\svc gives CORP and svc.
            string domain = tokens.Length == 1 ? Environment.MachineName : tokens[0];
            string username = tokens.Length == 2 ? tokens[1] : tokens[0];
            // Local accounts are looked up in the WinNT computer container, others in the domain.
            string containerType = domain == "." || domain == Environment.MachineName ? ",computer" : ",domain";

            DirectoryEntry dirEntry = new DirectoryEntry("WinNT://" + domain + containerType);
            try
            {
                // A lookup that throws, such as for an unknown name or an unreachable container,
                // counts as not existing.
                if (dirEntry.Children.Find(username) != null)
                {
                    return true;
                }
            }
            catch (Exception)
            { 
            }
            return false;
        }

        /// <summary>
        /// Returns the entry of an account that already exists without changing its password;
        /// otherwise creates the account with the given password.
        /// </summary>
        private DirectoryEntry CreateNewUser(string userName, string password, bool forTestOnly)
        {
            string[] tokens = userName.Split("\\");
            string domain = tokens.Length == 1 ? Environment.MachineName : tokens[0];
            string username = tokens.Length == 2 ? tokens[1] : tokens[0];

            // This always binds to a computer container, even when the name has a domain prefix.
            var dirEntry = new DirectoryEntry($"WinNT://{domain},computer");
            try
            {
                DirectoryEntry userEntry = dirEntry.Children.Find(username);
                if (userEntry != null)
                {
                    return userEntry;
                }
            }
            catch (Exception)
            { 
            }

            var newUser = dirEntry.Children.Add(username, "user");
            newUser.Invoke("SetPassword", new object[] { password });
            newUser.Invoke("Put", new object[] { "Description", "Service account for GAMSoft" });
            // The description and password are committed together when the account is created.
            newUser.CommitChanges();
            // Test mode removes the account right after creating it, so only the password policy
            // check has effect.
            if (forTestOnly)
                dirEntry.Children.Remove(newUser);
            return newUser;
        }


        /// <summary>
        /// Sets the password of an existing account, or creates the account when none is found;
        /// every error is swallowed.
        /// </summary>
        private void UpdatePasswordForServiceUser(string userName, string password, bool forTestOnly)
        {
            string[] tokens = userName.Split("\\");
            string domain = tokens.Length == 1 ? Environment.MachineName : tokens[0];
            string username = tokens.Length == 2 ? tokens[1] : tokens[0];

            var dirEntry = new DirectoryEntry($"WinNT://{domain},computer");
            try
            {

                DirectoryEntry userEntry = dirEntry.Children.Find(username);
                if (userEntry != null)
                {
                    userEntry.Invoke("SetPassword", new object[] { password });
                    userEntry.CommitChanges();
                }
                else
                {
                    // Reached when the lookup returns null, and with forTestOnly false this leaves
                    // a new account in place.
                    CreateNewUser(userName, password, forTestOnly);
                }
            }
            catch (Exception)
            {
            }
        }

        private bool AssignLogonAsAService(string accountName, string password)
        {
            // Throws when no service of this name is installed, and the configuration paths report
            // it through their catch.
            ServiceController serviceController = new ServiceController(OBLAVIKGasAnalyserManagerSvc);
            // The service is stopped before its logon account changes, and StartService starts it
            // again later.
            if (serviceController.Status == ServiceControllerStatus.Running)
            {
                serviceController.Stop();
            }
            // WaitForStatus has no timeout here, so this blocks until the service reaches Stopped.
            serviceController.WaitForStatus(ServiceControllerStatus.Stopped);

            // The WQL query selects the service by its name; the loop body returns on its first
            // result.
            var service = new ManagementObjectSearcher(new WqlObjectQuery($"SELECT * From Win32_Service WHERE Name='{OBLAVIKGasAnalyserManagerSvc}'"));
            foreach (ManagementObject mainQueryObj in service.Get())
            {
                var lsaWrapper = new LsaWrapper();
                // The right is granted to the account name as given, for example HOST\svc.
                long ret = lsaWrapper.SetRight(accountName, "SeServiceLogonRight");
                // LsaWrapper's SetRight returns 0 or 1337 in the cases treated here as success;
                // any other value aborts the change.
                if (ret != 0 && ret != 1337)
                {
                    this.IsServiceCredentialsValid = TestOptionStates.Failed;
                    this.ServiceCheckMessage = "Could not apply Logon as Service Right";
                    return false;
                }

                // Win32_Service.Change takes positional arguments. The 7th and 8th are StartName
                // and StartPassword, and the nulls leave the other settings unchanged.
                string[] config = {null, null,null, null, null, null , accountName,password};

                // Win32_Service.Change returns 0 on success and a non-zero status code otherwise.
                if ((uint)mainQueryObj.InvokeMethod("Change",config)!=0)
                {
                    return false;
                }
                return true;
            }
            // Returns false when WMI finds no service with this name.
            return false;
        }
        
        /// <summary>
        /// Called at the end of a successful run and when the window closes.
        /// </summary>
        private void StartService()
        {
            // Does nothing when the service is not installed, so closing the window never fails on
            // that.
            if (!App.IsServiceInstalled)
                return;

            ServiceController serviceController = new ServiceController(OBLAVIKGasAnalyserManagerSvc);
            // Only a Stopped service is started; a service in any other state is left as it is.
            if (serviceController.Status == ServiceControllerStatus.Stopped)
            {
                serviceController.Start();
                // Waits at most 30 seconds. A timeout throws, so IsServiceRunning is then left
                // unset.
                serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                IsServiceRunning = true;
            }
        }
    }
}
