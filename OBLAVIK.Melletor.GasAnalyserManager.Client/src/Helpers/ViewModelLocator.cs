/*
 * Exposes sixteen read-only properties, one per view model type, and keeps no fields or state of
 * its own. Each getter calls App.GetServiceProvider() again on every access, so adding a view
 * model means registering its type with the provider and adding a matching getter here.
 */
using Microsoft.Extensions.DependencyInjection;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    /// <summary>
    /// Lets XAML bind to view models through this object's properties. Every read resolves from the
    /// app's service provider, so whether a read returns the same instance depends on how that type
    /// is registered. GetRequiredService throws if the type is not registered.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Each read makes a new container call, so a view that reads MainVM twice may get two
        /// objects unless the type is registered as a single instance.
        /// </summary>
        public MainWindowViewModel MainVM => App.GetServiceProvider().GetRequiredService<MainWindowViewModel>();
        /// <summary>
        /// The property name Readings differs from its type ReadingSearchVM. Binding paths use the
        /// property name, so renaming it changes the path every binding must give.
        /// </summary>
        public ReadingSearchVM Readings => App.GetServiceProvider().GetRequiredService<ReadingSearchVM>();
        public ServerConnectionDialogViewModel ServerConnectionVM => App.GetServiceProvider().GetRequiredService<ServerConnectionDialogViewModel>();
        public ConnectedInstrumentsViewModel ConnectedInstrumentsVM => App.GetServiceProvider().GetRequiredService<ConnectedInstrumentsViewModel>();
        public InstrumentsViewModel InstrumentsVM => App.GetServiceProvider().GetRequiredService<InstrumentsViewModel>();
        public InstrumentActivityViewModel InstrumentActivityVM => App.GetServiceProvider().GetRequiredService<InstrumentActivityViewModel>();
        public AboutViewModel AboutVM => App.GetServiceProvider().GetRequiredService<AboutViewModel>();
        public OptionsDialogViewModel OptionsDialogVM => App.GetServiceProvider().GetRequiredService<OptionsDialogViewModel>();
        public UserAuthDialogViewModel UserAuthVM => App.GetServiceProvider().GetRequiredService<UserAuthDialogViewModel>();
        public InstrumentDataLoggingViewModel InstrumentDataLoggingVM => App.GetServiceProvider().GetRequiredService<InstrumentDataLoggingViewModel>();
        public FirmwareUpdateDialogViewModel FirmwareUpdateVM => App.GetServiceProvider().GetRequiredService<FirmwareUpdateDialogViewModel>();
        /// <summary>
        /// ConfirmPWDVM and ChangePWDVM are the names bindings must use, not the longer type names.
        /// </summary>
        public ConfirmPasswordDialogViewModel ConfirmPWDVM => App.GetServiceProvider().GetRequiredService<ConfirmPasswordDialogViewModel>();
        public ChangePasswordDialogViewModel ChangePWDVM => App.GetServiceProvider().GetRequiredService<ChangePasswordDialogViewModel>();
        public UsersDialogViewModel UsersDialogVM => App.GetServiceProvider().GetRequiredService<UsersDialogViewModel>();
        /// <summary>
        /// TechniciansVM and RoutesVM resolve the editor view models for technicians and routes.
        /// </summary>
        public TechnicianEditorViewModel TechniciansVM => App.GetServiceProvider().GetRequiredService<TechnicianEditorViewModel>();
        public RouteEditorViewModel RoutesVM => App.GetServiceProvider().GetRequiredService<RouteEditorViewModel>();
    }
}
