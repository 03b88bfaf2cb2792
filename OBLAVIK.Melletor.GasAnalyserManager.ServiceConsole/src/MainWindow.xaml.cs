/*
 * Code-behind for the main window that keeps custom password controls in step with the
 * MainWindowViewModel in DataContext. The constructor fills the controls from the view model, and
 * buttons copy or regenerate the service password. Lost-focus handlers refresh the password-match
 * text or clear the new-account flag, and closing is passed to the view model's command.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.ViewModels;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {

        public MainWindow()
        {
            InitializeComponent();
            // DataContext must already be a MainWindowViewModel after InitializeComponent, or
            // these casts throw; both registration boxes start from the same password.
            RegistrationUserPasswordConfirmation.InternalPassword = ((MainWindowViewModel)DataContext).RegistrationAccountPassword;
            RegistrationUserPassword.InternalPassword = ((MainWindowViewModel)DataContext).RegistrationAccountPassword;
            Servicepwd.InternalPassword = ((MainWindowViewModel)DataContext).ServiceAccountPassword;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the system open the link with its default handler; marking the
            // event handled stops further navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            e.Handled = true;
        }

        private void uxCopyPassword_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(Servicepwd.InternalPassword);
        }

        /// <summary>
        /// Stores a new 16-character password on the view model, then shows
        /// ServiceAccountPasswordView and pushes it into the control's inner fields.
        /// </summary>
        private void uxResetPassword_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindowViewModel)DataContext).ServiceAccountPassword = PasswordGenerator.Generate(16);
            Servicepwd.InternalPassword = ((MainWindowViewModel)DataContext).ServiceAccountPasswordView;
            Servicepwd.SetDataToInternalControls();
        }

        private void RegistrationUserPasswordConfirmation_OnLostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateMultiBindingExpression();
        }

        private void RegistrationUserPassword_OnLostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateMultiBindingExpression();
        }

        private void UpdateMultiBindingExpression()
        {
            // Makes the password-check text re-run its multi-binding; if none is attached, nothing
            // happens.
            var bindingExpression = BindingOperations.GetMultiBindingExpression(_PassCheckError, TextBlock.TextProperty);
            bindingExpression?.UpdateTarget();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ((MainWindowViewModel)DataContext).WindowClosingCommand.Execute(null);
        }

        /// <summary>
        /// Leaving the service password field clears the view model's new-account flag.
        /// </summary>
        private void Servicepwd_OnLostFocus(object sender, RoutedEventArgs e)
        {
            ((MainWindowViewModel)DataContext).IsNewServiceAccount = false;
        }
    }
}
