/*
 * Answers the export view model's requests for a folder, a map file to load and a map file name to
 * save, each arriving as a messenger message on its own token. Each handler opens a Windows Forms
 * dialog and, only when the user confirms, sends the result back on the matching Complete token; a
 * cancelled dialog sends nothing. Closing drops the three request registrations before setting the
 * dialog result, and double-clicks in the two channel lists go to the view model's Selected
 * object.
 */
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for ReadingsExportDialog.xaml
    /// </summary>
    public partial class ReadingsExportDialog : Window
    {
        public ReadingsExportDialog()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseReadingExportDialog, i =>
            {
                this.OnCloseReadingExportDialog(i);
            });

            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<int>(this, Helpers.MessengerTokens.ExportFolderSearch, i =>
            {
                this.OnFolderSearch(i);
            });
            // The string payload of map requests is ignored; only the token matters.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<string>(this, Helpers.MessengerTokens.MapFileSearch, i =>
            {
                this.OnMapFileSearch();
            });
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<string>(this, Helpers.MessengerTokens.MapFileSave, i =>
            {
                this.OnMapFileSave();
            });
            InitializeComponent();

            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void OnFolderSearch(int i)
        {
            var fb = new FolderBrowserDialog();
            var result = fb.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // The int sent with the request is echoed back with the chosen path, so a request
                // carrying 2 is answered with (2, path).
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new ValueTuple<int, string>(i, fb.SelectedPath), MessengerTokens.ExportFolderSearchComplete);
            }
        }

        private void OnMapFileSearch()
        {
            string content = string.Empty;
            string filePath = string.Empty;
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "GamSoft map export files (*.gsmef)|*.gsmef";
                openFileDialog.FilterIndex = 1;
                // RestoreDirectory puts the process's current directory back after the dialog, so
                // browsing here does not change where relative paths resolve.
                openFileDialog.RestoreDirectory = true;

                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    //Get the path of specified file
                    filePath = openFileDialog.FileName;

                    //Read the contents of the file into a stream
                    var fileStream = openFileDialog.OpenFile();
                    // Disposing the reader also closes the stream from OpenFile; the whole file is
                    // read as text, and its content, not its path, is sent back.
                    using (StreamReader reader = new StreamReader(fileStream))
                    {

                        content = reader.ReadToEnd();
                    }

                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(content, MessengerTokens.MapFileSearchComplete);
                }
            }
        }

        private void OnMapFileSave()
        {
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();

            saveFileDialog.Filter = "GamSoft map export files (*.gsmef)|*.gsmef";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.AddExtension = true;

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // A name ending in another extension, such as map.txt, or in upper case, such as
                // map.GSMEF, fails this case-sensitive check, shows a message and sends nothing.
                if (!saveFileDialog.FileName.EndsWith(".gsmef"))
                {
                    System.Windows.MessageBox.Show("The mapping must be saved in a file with the '.gsmef' extension");
                    return;
                }

                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(saveFileDialog.FileName, MessengerTokens.MapFileSaveComplete);
            }
        }

        private void OnCloseReadingExportDialog(bool i)
        {
            // The three request registrations are removed before the dialog result is set, so
            // requests sent from here on no longer reach this window's handlers.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<int>(this, Helpers.MessengerTokens.ExportFolderSearch);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<string>(this, Helpers.MessengerTokens.MapFileSearch);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<string>(this, Helpers.MessengerTokens.MapFileSave);

            if (this.DialogResult == null)
            {
                DialogResult = i;
                Close();
            }
        }

        /// <summary>
        /// Forwards a double-click in the available channels list to OnMoveTo on the view model's
        /// Selected object.
        /// </summary>
        private void uxAvailableChannels_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((ReadingsExportDialogViewModel)this.DataContext).Selected.OnMoveTo();
        }

        /// <summary>
        /// Forwards a double-click in the selected channels list to OnMoveFrom on the view model's
        /// Selected object.
        /// </summary>
        private void uxSelectedChannels_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((ReadingsExportDialogViewModel)this.DataContext).Selected.OnMoveFrom();
        }
    }
}
