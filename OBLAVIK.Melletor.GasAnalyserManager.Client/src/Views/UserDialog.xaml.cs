/*
 * Code-behind for a users dialog window that, when closing, asks its view model to save and stays
 * open if that save returns false.
 */
using System.Windows;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
    {
    /// <summary>
    ///     Interaction logic for UsersDialog.xaml
    /// </summary>
    public partial class UsersDialog : Window
        {
        #region Constructor

        public UsersDialog()
            {
            InitializeComponent();
            }

        #endregion

        #region Overriden methods

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
            {
            base.OnClosing(e);
            
            // A DataContext of another type makes this cast throw, while a null DataContext passes
            // the cast and skips the save check.
            var viewModel = (UsersDialogViewModel)DataContext;
            if (viewModel != null)
                {
                if (viewModel.SaveUserOnCloseWindow() == false)
                    {
                    e.Cancel = true;
                    }
                }
            }

        #endregion
        }
    }
