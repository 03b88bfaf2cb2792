/*
 * Holds shared enums and interfaces for the client, along with UserPrompt, which implements
 * IMessageBox using modal WPF message boxes. Each box is owned by the application's main window,
 * and its caption is read from the "AppName" application resource. Prompt turns the Yes, No and
 * Cancel buttons into PromptResults, while ErrorMsg shows an OK-only error box.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    using System.Windows;
    public enum ChangeOrderOption { Up, Down, Top, Bottom }

    public enum EditStatus { SaveNewToDB, SaveEditToDB, CancelNew, CancelExisting, NoChange }

    public interface IErrorHandler
    {
        void HandleError(System.Exception ex);
    }

    public interface IMessageBox
    {
        PromptResults Prompt(string message);
        void ErrorMsg(string message);
    }


    public class UserPrompt : IMessageBox
    {
        private Window parentWindow = null;

        public UserPrompt()
        {
            parentWindow = null;
        }

        public PromptResults Prompt(string message)
        {
            // The call blocks until the user answers. The caption is cast to string, so the
            // "AppName" resource must be a string.
            var result = MessageBox.Show(Application.Current.MainWindow, message, (string)Application.Current.Resources["AppName"], MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            switch (result)
            {
                case MessageBoxResult.Yes:
                    return PromptResults.Yes;
                case MessageBoxResult.No:
                    return PromptResults.No;
                case MessageBoxResult.Cancel:
                    return PromptResults.Cancelled;
                // Any result other than the three buttons also maps to Cancelled, so callers only
                // handle three outcomes.
                default:
                    return PromptResults.Cancelled;
            }
        }
        public void ErrorMsg(string message)
        {
            MessageBox.Show(Application.Current.MainWindow, message, (string)Application.Current.Resources["AppName"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
