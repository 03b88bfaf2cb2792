/*
 * Code-behind for the user account editor: it loads its markup and reruns the email checks on its
 * bound UserAccountModel when a field loses focus.
 */
using System.Windows;
using System.Windows.Controls;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.UserControls
{
    /// <summary>
    /// Interaction logic for UserEditor.xaml
    /// </summary>
    public partial class UserEditor : UserControl
    {
        public UserEditor()
        {
            InitializeComponent();


        }

        /// <summary>
        /// Fills the registration and confirmation password boxes with the same value so the two
        /// agree.
        /// </summary>
        private void SetPwd(string pwd)
        {
            this.regpwd.InternalPassword = pwd;
            this.confpwd.InternalPassword = pwd;
        }

        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            ((UserAccountModel)DataContext).ValidateEmailsInDb();
            ((UserAccountModel)DataContext).ValidateEmail();
        }
    }
}
