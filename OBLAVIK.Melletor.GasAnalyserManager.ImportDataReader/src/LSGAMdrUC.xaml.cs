/*
 * Same messenger wiring as the other import control, but the file dialog is filtered to .gam
 * files. The constructor subscribes to folder search, file search, tab change and close tokens on
 * the MVVM Light default Messenger. Chosen paths go back under FileFolderSearchComplete, tab
 * changes set OptionsTab, and Close unregisters all four handlers.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader
{
    /// <summary>
    /// Interaction logic for LSGAMdrUC.xaml
    /// </summary>
    public partial class LSGAMdrUC : UserControl
    {        
        public LSGAMdrUC()
        {
            InitializeComponent();

            // Search for a folder
            Messenger.Default.Register<string>(this, UCMessengerTokens.FolderSearch, i => FolderSearch(), false);

            // Search for a file
            Messenger.Default.Register<string>(this, UCMessengerTokens.FileSearch, i => FileSearch(), false);

            // Change the tab
            Messenger.Default.Register<string>(this, UCMessengerTokens.ChangeTab, TabChange, false);

            // Close the component
            Messenger.Default.Register<string>(this, UCMessengerTokens.Close, i => CloseUC(), false);
        }

        private void FolderSearch()
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Messenger.Default.Send(fbd.SelectedPath, UCMessengerTokens.FileFolderSearchComplete);
            }
        }

        private void FileSearch()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "LS Gas Analyser Manager Export File(*.gam)|*.gam"
            };

            // Only a confirmed choice, a ShowDialog result of true, sends the selected path.
            if (openFileDialog.ShowDialog() == true)
            {
                Messenger.Default.Send(openFileDialog.FileName, UCMessengerTokens.FileFolderSearchComplete);
            }
        }

        /// <summary>
        /// The exact text "Merge" selects the second tab; anything else, null included, selects the
        /// first.
        /// </summary>
        private void TabChange(string i)
        {
            switch (i)
            {
                case "Merge":
                    OptionsTab.SelectedIndex = 1;
                    break;
                default:
                    OptionsTab.SelectedIndex = 0;
                    break;
            }
        }

        /// <summary>
        /// Removes this control's handlers for all four tokens, so it stops answering search, tab
        /// and close messages.
        /// </summary>
        private void CloseUC()
        {
            Messenger.Default.Unregister<string>(this, UCMessengerTokens.FileSearch);
            Messenger.Default.Unregister<string>(this, UCMessengerTokens.FolderSearch);
            Messenger.Default.Unregister<string>(this, UCMessengerTokens.ChangeTab);
            Messenger.Default.Unregister<string>(this, UCMessengerTokens.Close);
        }
    }
}
