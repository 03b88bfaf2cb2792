/*
 * Turns messenger messages from view models into modal dialogs and confirmation prompts, all owned
 * by this main window. The constructor registers every handler, so only messages sent after the
 * window is built are received. Dialog handlers build a view model from the message payload,
 * attach it as DataContext and block in ShowDialog. Confirmation handlers show a message box and
 * reply on a matching "...Confirmed" token so the requester can act on the answer. The window's
 * Effect is the one piece of shared state: it holds the blur while an editor dialog is open.
 */
using GalaSoft.MvvmLight.Messaging;

using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

#pragma warning disable CA1416
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// 
    public partial class MainWindow : Window
    {
        private bool _isClosing;
        private bool _canClose;
        public MainWindow()
        {
            InitializeComponent();
            // An implicit style keyed by typeof(Window) is not applied to derived window classes,
            // so it is looked up and assigned here; FindResource throws if no such resource
            // exists.
            Style = (Style)FindResource(typeof(Window));
            // The messenger matches on both the message type and the token, so each registration
            // below only fires for a send using the same generic type and token.
            Messenger.Default.Register<NotificationMessage<string>>(
                this,
                MessengerTokens.OpenServerConnectionDialog,
                i =>
                {
                    OnOpenServerConnectionDialog(i);
                });

        
            Messenger.Default.Register<NotificationMessage<string>>(
                this,
                MessengerTokens.OpenUserAuthDialog,
                i =>
                {
                    OnOpenUserAuthDialog();
                });

            // A string payload names the options tab to open; null or blank keeps the dialog's
            // default tab.
            Messenger.Default.Register<string>(
                this,
                MessengerTokens.OpenOptionsDialog,
                i =>
                {
                    OnOpenOptionsDialog(i);
                });

            // The instrument panel's configuration button opens the settings too.
            Messenger.Default.Register<OpenOptionDialogMessage>(this, m => OnOpenOptionsDialog(null));

            // Tuple payloads match by element types only, because element names are not part of
            // the runtime type. The sender must send a tuple with exactly these element types in
            // this order.
            Messenger.Default.Register<(int siteId, string profile, int isolatedDistance, SamplePointViewModel samplePointVM, SamplePointProfileModel selectedModel)>(
                this,
                MessengerTokens.OpenMultiSPDialog,
                i =>
                {
                    OnOpenMultiSPDialog(i);
                });

            Messenger.Default.Register<(int spId, List<Question> questions, int siteId)>(
                this,
                MessengerTokens.EditSPQuestionsStart,
                i =>
                {
                    OnEditSPQuestionStart(i);
                });

            Messenger.Default.Register<(int spId, List<AlarmTargetSetting> alarms, ChannelCollection channels)>(
                this,
                MessengerTokens.EditAlarmStart,
                i =>
                {
                    OnEditSPAlarmStart(i);
                });

            // Three converter types share one token; each registration is keyed by its exact
            // message type, so a send reaches only the handler for that converter type.
            Messenger.Default.Register<GAMV1DataConverter>(
               this,
               MessengerTokens.OpenDataImportDialog,
               i =>
               {
                   OnOpenDataImportDialog(i);
               });

            Messenger.Default.Register<LSGAMDataConverter>(
               this,
               MessengerTokens.OpenDataImportDialog,
               i =>
               {
                   OnOpenDataImportDialog(i);
               });

            Messenger.Default.Register<DataFieldDataConverter>(
               this,
               MessengerTokens.OpenDataImportDialog,
               i =>
               {
                   OnOpenDataImportDialog(i);
               });

            Messenger.Default.Register<(ReadingSet currentReading, ReadingTagTypeCollection tags, List<TagTopLevelOption> topLevelOptions)>(
                  this,
                  MessengerTokens.OpenReadingTagsDialog,
                  i =>
                  {
                      OnOpenReadingTagsDialog(i);
                  });

            Messenger.Default.Register<(int siteId, int levelId, CsvMappingCollection csvMappings, LevelConfig currentSmpConfig)>(
                this,
                MessengerTokens.OpenCSVImportDialog,
                i =>
                {
                    OnOpenCsvImportDialog(i);
                });

            Messenger.Default.Register<(Guid configId, List<ReadingModel> readings, List<ReadingProperty> selectedReadingProperties, ReadingsExportConfigCollection exportConfigs, LSGAMExportInstrumentData exportInstrumentData)>(
                this,
                MessengerTokens.OpenReadingsExportDialog,
                i =>
                {
                    OnOpenReadingsExportDialog(i);
                });

            Messenger.Default.Register<string>(
                this,
                MessengerTokens.DeleteTLGConfirm,
                i =>
                {
                    OnDeleteTlgConfirm(i);
                });

            Messenger.Default.Register<string>(
                this,
                MessengerTokens.DeleteSLGConfirm,
                i =>
                {
                    OnDeleteSlgConfirm(i);
                });

            Messenger.Default.Register<bool>(
                this,
                MessengerTokens.DeleteSPConfirm,
                i =>
                {
                    OnDeleteSPConfirm(i);
                });

            Messenger.Default.Register<int>(
                this,
                MessengerTokens.DeleteGasMixConfirm,
                i =>
                {
                    OnDeleteGasMixConfirm(i);
                });

            Messenger.Default.Register<string>(
                this,
                MessengerTokens.DeleteUserConfirm,
                i =>
                {
                    OnDeleteUserConfirm(i);
                });

            Messenger.Default.Register<CsvMapping>(
                this,
                MessengerTokens.DeleteCsvMappingConfirm,
                i =>
                {
                    OnDeleteCsvMappingConfirm(i);
                });

            Messenger.Default.Register<string>(
                this,
                MessengerTokens.MPFileSave,
                i =>
                {
                    OnMPFileSave();
                });

            Messenger.Default.Register<string>(
                this,
                MessengerTokens.OpenConfirmPwdDialog,
                i =>
                {
                    OnOpenConfirmPwdDialog();
                });

            Messenger.Default.Register<string>(
               this,
               MessengerTokens.OpenChangePwdDialog,
               i =>
               {
                   OnOpenChangePwdDialog();
               });

            Messenger.Default.Register<string>(
               this,
               MessengerTokens.CloseafterSave,
               i =>
               {
                   OnCloseAfterSave();
               });

            Messenger.Default.Register<string>(
              this,
              MessengerTokens.OpenUsersDialog,
              i =>
              {
                  OnOpenUsersDialog();
              });

            // The dialog window itself is the payload, so the handler can clear the blur when that
            // dialog closes.
            Messenger.Default.Register<Window>(
              this,
              MessengerTokens.BlurInactiveControls,
              AddAndCloseBlurEffect);
            
            Messenger.Default.Register<string>(
              this,
              MessengerTokens.ChangeSelectedTab,
              i =>
              {
                  UnselectTab(i);
              });

            // The true argument also delivers messages of derived exception types, so any
            // exception sent on this token is shown.
            Messenger.Default.Register<Exception>(
              this,
              MessengerTokens.RecordException,
              true,
              OnRecordException);

            Messenger.Default.Register<bool>(
              this,
              MessengerTokens.ProWarningChanged,
              OnUpdateProWarning);

            Messenger.Default.Register<string>(
              this,
              MessengerTokens.FixTabSelection,
              i =>
              {
                  FixTabControlSelectionState(i);
              });

        }

        // Close after save when prompted during program wide close
        private void OnCloseAfterSave()
        {
            // The close is queued on the dispatcher instead of running inside the messenger
            // callback, so it happens after the current handler and the sender have returned.
            Dispatcher.InvokeAsync(Close);
        }

        private void OnOpenReadingTagsDialog((ReadingSet currentReading, ReadingTagTypeCollection tags, List<TagTopLevelOption> topLevelOptions) i)
        {
            // The reading, tag types and top-level options come straight from the message; the
            // dialog opens at a fixed 500 by 450 size centred on this window.
            ReadingTagsActivityDialogViewModel viewModel = new(i.currentReading, i.tags, i.topLevelOptions);
            ReadingTagsActivityDialog dlg = new()
            {
                DataContext = viewModel,
                Width = 500,
                Height = 450,
                Owner = GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            dlg.ShowDialog();
        }

        private void OnOpenServerConnectionDialog(NotificationMessage<string> i)
        {
            ServerConnectionDialog dlg = new();
            // The main window is shown before it becomes the owner, because WPF rejects an owner
            // window that has never been shown.
            Show();
            dlg.Owner = GetWindow(this);
            // Any result other than true, including null when the dialog is closed without a
            // result, closes the main window.
            if (dlg.ShowDialog() != true) Close();
        }

        private void OnOpenUserAuthDialog()
        {
            UserAuthDialog dlg = new UserAuthDialog {Owner = GetWindow(this)};
            Show();
            // As with the connection dialog, failing or cancelling authentication closes the main
            // window.
            if (dlg.ShowDialog() != true) Close();        
        }

        private void OnOpenConfirmPwdDialog()
        {
            ConfirmPasswordDialog dlg = new ConfirmPasswordDialog()
            {
                Owner = GetWindow(this)
            };
            dlg.ShowDialog();            
        }

        private void OnOpenChangePwdDialog()
        {
            ChangePasswordDialog dlg = new ChangePasswordDialog()
            {
                Owner = GetWindow(this)
            };
            dlg.ShowDialog();
        }

        private void OnOpenOptionsDialog(string i)
        {
            OptionsDialog dlg = new OptionsDialog();
            // The cast assumes the dialog creates an OptionsDialogViewModel as its DataContext; a
            // different type would throw here.
            if (!string.IsNullOrWhiteSpace(i))
            {
                ((OptionsDialogViewModel)dlg.DataContext).CurrentTab = i;
            }
            dlg.Owner = GetWindow(this);
            dlg.ShowDialog();
        }

        private void OnOpenUsersDialog()
        {
            UsersDialog dlg = new UsersDialog();
            dlg.Owner = GetWindow(this);
            // The view model is prepared before ShowDialog so the dialog opens already sorted and
            // with no pending changes.
            var vieModel = (UsersDialogViewModel)dlg.DataContext;
            // Check if the Account user had role and update the selected account from vie model
            if (vieModel?.SelectedAccount?.Role != null)
            {
                vieModel.SortUserAccounts();
                // Role is replaced with the entry from UserGroups that has the same GroupId, so
                // Role refers to an object held in that list, or becomes null when no entry
                // matches.
                vieModel.SelectedAccount.Role = vieModel.SelectedAccount.UserGroups
                    .FirstOrDefault(r => r.GroupId == vieModel.SelectedAccount.Role.GroupId);
                // Any role other than "System Administrators" disables the user list, leaving such
                // a user with only their own account.
                if(vieModel?.SelectedAccount.Role != null && vieModel.SelectedAccount.Role.GroupName != "System Administrators")
                {
                    vieModel.UserListEnabled = false;
                }

                // The save message, password visibility and dirty flag are reset so state left
                // from a previous session does not show as unsaved changes.
                vieModel.SelectedAccount.SaveMessage = string.Empty;
                vieModel.SelectedAccount.IsPasswordVisible = false;
                vieModel.SelectedAccount.IsConfirmPasswordVisible = false;
                vieModel.SelectedAccount.IsDirty = false;
            }

            dlg.ShowDialog();
        }

        /// <summary>
        /// The Pro warning's "do not show" choice reaches the screens that upload to an instrument.
        /// </summary>
        private void OnUpdateProWarning(bool r)
        {
            // The flag is inverted: r of true ("do not show") sends false on SetProWarning, and r
            // of false sends true.
            Messenger.Default.Send(!r, MessengerTokens.SetProWarning);
        }

        /// <summary>
        /// A recorded exception is shown; Close App in the dialog ends the application.
        /// </summary>
        private void OnRecordException(Exception ex)
        {
            // Invoke marshals to the UI thread synchronously, so an exception recorded on a worker
            // thread is shown there and the sender waits until the dialog closes.
            Dispatcher.Invoke(() =>
            {
                var dlg = new ExceptionDialog { DataContext = new ExceptionDialogViewModel(ex.ToString()), Owner = GetWindow(this) };
                // Only a true result, the Close App choice, shuts the application down; other
                // results leave it running.
                if (dlg.ShowDialog() == true) Application.Current.Shutdown();
            });
        }

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            new AboutDialog { Owner = GetWindow(this) }.ShowDialog();
        }

        private void OnOpenMultiSPDialog((int siteId, string profile, int isolatedDistance, SamplePointViewModel samplePointVM, SamplePointProfileModel selectedModel) i)
        {
            MultiSPDialogVM viewModel = new (i.siteId, i.profile, i.isolatedDistance, i.samplePointVM, i.selectedModel);
            MultiSPDialog dlg = new ()
            {
                DataContext = viewModel,
                Owner = GetWindow(this)
            };
            dlg.ShowDialog();
        }

        private void OnEditSPQuestionStart((int spId, List<Question> questions, int siteId) i)
        {
            QuestionEditorDialogViewModel viewModel = new(i.spId, i.questions, i.siteId);
            QuestionsEditorDialog dlg = new()
            {
                DataContext = viewModel,
                Owner = GetWindow(this)
            };
            dlg.ShowDialog();
        }

        private void OnEditSPAlarmStart((int spId, List<AlarmTargetSetting> alarms, ChannelCollection channels) i)
        {
            AlarmEditorDialog dlg = new AlarmEditorDialog(i.spId, i.alarms, i.channels) { Owner = GetWindow(this) };
            // The blur message is sent before ShowDialog because ShowDialog blocks until the
            // dialog closes; sent afterwards, the blur would be applied after the Closed event had
            // already fired and would never be removed.
            Messenger.Default.Send<Window>(dlg, MessengerTokens.BlurInactiveControls);
            dlg.ShowDialog();
        }

        private void AddAndCloseBlurEffect(Window dlg)
        {
            // The blur goes on this window, and the handler attached to the dialog's Closed event
            // sets Effect back to null.
            Effect = new BlurEffect { Radius = 10 };
            dlg.Closed += (s, e) => { Effect = null; };
        }

        private void UnselectTab(string tabName)
        {
            // Tabs are matched by Tag text; when no tab matches, the current selection stays and
            // the other tabs are still reset below.
            TabItem tab = MainTabControl.Items.OfType<TabItem>().FirstOrDefault(x => x.Tag?.ToString() == tabName);
            if(tab != null)
            {
                MainTabControl.SelectedItem = tab;
            }

            // When going back to site screen reset any tabs that don't match the panel
            // that has been selected
            FixTabControlSelectionState(tabName);
        }

        private void FixTabControlSelectionState(string tabName)
        {
            // Reset any tab panels which do no match the TLG view state
            foreach (TabItem tabitem in MainTabControl.Items)
            {
                // Every tab whose Tag text differs from tabName is deselected. With tabName
                // "Sites", only the tab tagged "Sites" keeps its selection. A null tabName leaves
                // tabs with a null Tag untouched.
                if (tabitem != null && tabitem.Tag?.ToString() != tabName)
                {
                    tabitem.IsSelected = false;
                }
            }
        }

        private void OnOpenDataImportDialog(GAMV1DataConverter i)
        {
            DataImportDialogViewModel viewModel = new(i);
            DataImportDialog dlg = new()
            {
                DataContext = viewModel,
                Owner = GetWindow(this)
            };
            dlg.ShowDialog();
        }

        private void OnOpenDataImportDialog(LSGAMDataConverter i)
        {
            DataImportDialogViewModel viewModel = new(i);
            DataImportDialog dlg = new()
            {
                DataContext = viewModel,
                Owner = GetWindow(this)
            };
            dlg.ShowDialog();
        }

        private void OnOpenDataImportDialog(ImportDataConverter i)
        {
            DataImportDialogViewModel viewModel = new(i);
            DataImportDialog dlg = new()
            {
                DataContext = viewModel,
                Owner = GetWindow(this)
            };
            dlg.ShowDialog();
        }

        private void OnOpenCsvImportDialog((int siteId, int levelId, CsvMappingCollection csvMappings, LevelConfig currentSmpConfig) i)
        {
            CsvImportDialogViewModel viewModel = new(i.siteId, i.levelId, i.csvMappings, i.currentSmpConfig);
            CsvImportDialog dlg = new()
            {
                DataContext = viewModel,
                Owner = GetWindow(this)
            };
            dlg.ShowDialog();
        }

        private void OnOpenReadingsExportDialog((Guid configId, List<ReadingModel> readings, List<ReadingProperty> selectedReadingProperties, ReadingsExportConfigCollection exportConfigs, LSGAMExportInstrumentData exportInstrumentData) i)
        {
            // The export service is resolved from the application's service provider; if it is not
            // registered, GetService returns null and null is passed on to the view model.
            GasAnalyserManagerService gasAnalyserManagerService = (GasAnalyserManagerService)App.ServiceProvider.GetService(typeof(GasAnalyserManagerService));
            UserPrompt messageBox = new UserPrompt();
            // A new UserPrompt is passed in for the view model to use; the final argument is
            // passed as false.
            ReadingsExportDialogViewModel viewModel = new(gasAnalyserManagerService, i.configId, i.readings, i.selectedReadingProperties, i.exportConfigs, i.exportInstrumentData, messageBox, false);
            ReadingsExportDialog dlg = new()
            {
                DataContext = viewModel,
                Owner = GetWindow(this)
            };
            dlg.Owner = GetWindow(this);
            dlg.ShowDialog();
        }

        
        private void OnDeleteTlgConfirm(string i)
        {
            // The site name fills the resource's format string. OK replies true; Cancel or closing
            // the box replies false, so the requester always gets an answer.
            if (System.Windows.MessageBox.Show(this, string.Format(OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources.DeleteSiteWarrningMessage, i),OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources.ConfirmLabel, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                Messenger.Default.Send(true, MessengerTokens.DeleteTLGConfirmed);
            }
            else
            {
                Messenger.Default.Send(false, MessengerTokens.DeleteTLGConfirmed);
            }
        }

        private void OnDeleteSlgConfirm(string i)
        {
            // Same pattern as the site deletion, but for a group, replying on DeleteSLGConfirmed.
            if (System.Windows.MessageBox.Show(this, string.Format(OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources.DeleteGroupWarrningMessage, i), OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources.ConfirmLabel, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                Messenger.Default.Send(true, MessengerTokens.DeleteSLGConfirmed);
            }
            else
            {
                Messenger.Default.Send(false, MessengerTokens.DeleteSLGConfirmed);
            }
        }

        private void OnDeleteSPConfirm(bool i)
        {
            // The flag says whether any IDs are selected; with none, a notice is shown and false
            // is sent without asking.
            if (i)
            {
                if (System.Windows.MessageBox.Show(this, OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources.DeleteIdsWarrningMessage, OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources.ConfirmLabel, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    Messenger.Default.Send(true, MessengerTokens.DeleteSPConfirmed);
                }
                else
                {
                    Messenger.Default.Send(false, MessengerTokens.DeleteSPConfirmed);
                }
            }
            else
            {
                System.Windows.MessageBox.Show(this, "No IDs selected for deletion", "No IDs selected", MessageBoxButton.OK);
                Messenger.Default.Send(false, MessengerTokens.DeleteSPConfirmed);
            }
        }

        private void OnDeleteGasMixConfirm(int i)
        {
            // With a positive i the user is asked and only Yes sends the confirmation; No, the
            // default button, sends nothing. With i of zero or less the confirmation is sent
            // without a prompt.
            if (i > 0)
            {
                if (System.Windows.MessageBox.Show(this, "Do you wish to delete the selected gas mix?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    Messenger.Default.Send("", MessengerTokens.DeleteGasMixConfirmed);
                }
            }
            else
            {
                Messenger.Default.Send("", MessengerTokens.DeleteGasMixConfirmed);
            }
        }

        private void OnDeleteUserConfirm(string i)
        {
            System.Windows.Threading.Dispatcher uiDispatcher = System.Windows.Application.Current?.Dispatcher;
            // When there is no current application the prompt is skipped and nothing is sent.
            if(uiDispatcher != null)
            {
                uiDispatcher.Invoke(() =>
                {
                    // Only Yes sends the confirmation; No, which is the default, and Cancel both
                    // send nothing.
                    if (System.Windows.MessageBox.Show(this, string.Format(OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources.DeleteAccountLabel, i), OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources.DeleteAccountTitleLabel, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                    {
                        Messenger.Default.Send("", MessengerTokens.DeleteUserConfirmed);
                    }
                });
            }
        }

        private void OnDeleteCsvMappingConfirm(CsvMapping i)
        {
            // OK returns the same mapping on the confirmed token; any other answer sends an empty
            // string on the cancelled token.
            if (System.Windows.MessageBox.Show(this, "Do you wish to delete the selected CSV mapping?", "Confirm", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                Messenger.Default.Send(i, MessengerTokens.DeleteCsvMappingFromDBConfirmed);
            }
            else
            {
                Messenger.Default.Send("", MessengerTokens.DeleteCsvMappingFromDbCancelled);
            }
        }

        private void OnMPFileSave()
        {
            // A Windows Forms save dialog is used; AddExtension appends ".mpr" when the typed name
            // has no extension.
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.Filter = "Monitor Pro files (*.mpr)|*.mpr";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.AddExtension = true;
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The check is case-sensitive, so a name such as "report.MPR" or "report.txt"
                // shows the error and nothing is sent.
                if (!saveFileDialog.FileName.EndsWith(".mpr"))
                {
                    System.Windows.MessageBox.Show("File extension must be '.mpr'", "Export error", MessageBoxButton.OK);
                    return;
                }
                // The chosen path goes back on MPFileSaveComplete; cancelling the save dialog
                // sends nothing.
                Messenger.Default.Send(saveFileDialog.FileName, MessengerTokens.MPFileSaveComplete);
            }
        }
    }
}
