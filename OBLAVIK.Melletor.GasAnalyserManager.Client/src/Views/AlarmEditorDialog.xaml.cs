/*
 * Hosts the alarm editor. The constructor wraps its arguments in a new AlarmEditorDialogViewModel
 * as DataContext and listens for a bool on the CloseAlarmEditorDialog token, whose value becomes
 * the dialog result.
 */
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Collections.Generic;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for AlarmEditorDialog.xaml
    /// </summary>
    public partial class AlarmEditorDialog : Window
    {
        public AlarmEditorDialog(int id, List<AlarmTargetSetting> alarms, ChannelCollection channels)
        {
            Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseAlarmEditorDialog, (i) => OnCloseAlarmEditorDialog(i));

            // DataContext is set before InitializeComponent so the XAML bindings resolve against
            // the view model as the markup loads.
            DataContext = new AlarmEditorDialogViewModel(id, alarms, channels);            
            
            InitializeComponent();

            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void OnCloseAlarmEditorDialog(bool i)
        {
            // Only the first close message counts; once DialogResult holds a value, later messages
            // are ignored.
            if (!this.DialogResult.HasValue)
            {
                this.DialogResult = i;
                this.Close();
            }
        }
    }
}
