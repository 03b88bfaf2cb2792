/*
 * Drives the fatal-error dialog: it holds a fixed notice built from the "AppName" application
 * resource and the exception text passed in. It offers two commands, one to copy that text to the
 * clipboard and one to ask the view to close.
 */
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using System;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
  public class ExceptionDialogViewModel
  {
    public RelayCommand CopyToClip
    {
      get
      {
        if (_copyToClip == null)
        {
          _copyToClip = new RelayCommand(() => OnCopyToClip());
        }
        return _copyToClip;
      }
    }

    public RelayCommand CloseApp
    {
      get
      {
        if (_closeApp == null)
        {
          _closeApp = new RelayCommand(() => OnCloseApp());
        }
        return _closeApp;
      }
    }

    private RelayCommand _copyToClip;
    private RelayCommand _closeApp;
    public string ErrorMessage { get; set; }
    public string ExceptionMessage { get; set; }

    public ExceptionDialogViewModel(string exception)
    {
      // Needs Application.Current with an "AppName" resource, because the cast string is spliced
      // into the notice.
      ErrorMessage = "The following error has occured and " + (string)Application.Current.Resources["AppName"] + " will be closed." + Environment.NewLine + "The exception data will be recorded";
      ExceptionMessage = exception;
    }

    private void OnCopyToClip()
    {
      // Only the exception text is copied, not the fixed notice shown above it.
      Clipboard.SetText(ExceptionMessage);
      MessageBox.Show("Exception text copied to clipboard", "Copy to clipboard", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnCloseApp()
    {
      // Closing is left to whatever is registered for CloseExceptionDialog, and the true payload
      // with an empty notification text signals the close.
      Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<bool>(true, string.Empty), MessengerTokens.CloseExceptionDialog);
    }
  }
}
