using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for QuestionsEditorDialog.xaml
    /// </summary>
    public partial class QuestionsEditorDialog : Window
    {
        public QuestionsEditorDialog()
        {
            // The bool sent on this token becomes the DialogResult returned from ShowDialog.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseQuestionEditorDialog, i =>
            {
                this.OnCloseQuestionEditorDialog(i);
            });
            InitializeComponent();

            this.Style = (Style)this.FindResource(typeof(Window));
        }

        /// <summary>
        /// Closing the window asks, as the view model's closing command does, before unsaved edits are lost.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ((ViewModels.QuestionEditorDialogViewModel)DataContext).WindowClosingCommand.Execute(e);
        }

        private void OnCloseQuestionEditorDialog(bool i)
        {
            // Guards against a second close message; DialogResult may be set only once per
            // showing.
            if (this.DialogResult == null)
            {
                DialogResult = i;
                Close();
            }
        }
    }
}
