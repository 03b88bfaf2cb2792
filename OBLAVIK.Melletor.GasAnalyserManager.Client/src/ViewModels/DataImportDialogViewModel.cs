/*
 * Backs the data-import dialog: the Import/Save button calls the converter to start either a merge
 * or a site import, and the result is sent through the application messenger. Progress, conflict
 * and completion messages come back through three messenger subscriptions and are passed on to the
 * converter. The private InProgress flag is set when an import starts and cleared on conflict,
 * completion or the converter's Completed event. OnClosing reads that flag to decide whether
 * closing needs the user's confirmation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using GalaSoft.MvvmLight;
using System.ComponentModel;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using GalaSoft.MvvmLight.Command;


namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
  public class DataImportDialogViewModel : ViewModelBase
  {
    public ImportDataConverter Converter { get; set; }

    public StringBuilder ImportLog { get; set; }

    public DataImportDialogViewModel(ImportDataConverter converter)
    {
      // The progress message's string payload goes straight to Converter.ImportProgressUpdate.
      Messenger.Default.Register<string>(this, MessengerTokens.ImportDataProgress, (i) => { OnImportDataProgress(i); });
      // The conflict message carries the top-level groups and a list of (element name, sample
      // name, sample point) conflicts, which are handed to the converter's merge-conflict menu.
      Messenger.Default.Register<(List<TopLevelGroup> topLevelGroups, List<(string ElementName, string SampleName, SamplePoint Sample)> Conflicts)>(this, MessengerTokens.ResolveImportConflict, (i) => { OnResolveImportConflict(i); });
      // The completion message's string payload is ignored, because only the fact that it arrived
      // matters.
      Messenger.Default.Register<string>(this, MessengerTokens.ImportDataComplete, (i) => { OnImportDataComplete(); });

      Converter = converter;
      // The Completed event is a second path, besides the completion message, that clears
      // InProgress.
      Converter.Completed += Converter_Completed;
      InProgress = false;
      ButtonTitle = "_Import";
      CloseTitle = "_Close";
    }

    private void Converter_Completed(object sender, EventArgs e)
    {
      InProgress = false;
    }

    /// <summary>
    /// True only between OnSaveToDb and the next conflict, completion or Completed event, and it
    /// decides whether closing asks for confirmation.
    /// </summary>
    private bool InProgress;

    #region Command Relay Sources

    /// <summary>
    /// Bound caption of the main button: "_Import" at first and after completion, "_Save" after a
    /// conflict message, so the same SaveToDB command serves both stages.
    /// </summary>
    public string ButtonTitle
    {
      get => _buttonTitle;

      set
      {
        Set(() => ButtonTitle, ref _buttonTitle, value);
      }
    }

    public string CloseTitle
    {
      get => _closeTitle;

      set
      {
        Set(() => CloseTitle, ref _closeTitle, value);
      }
    }
    #endregion

    #region Commands

    private RelayCommand _saveToDb;

    public RelayCommand SaveToDB
    {
      get
      {
        if (_saveToDb == null)
        {
          _saveToDb = new RelayCommand(() => OnSaveToDb());
        }
        return _saveToDb;
      }
    }
    private RelayCommand _cancel;

    public RelayCommand Cancel
    {
      get
      {
        if (_cancel == null)
        {
          _cancel = new RelayCommand(() => OnCancel());
        }
        return _cancel;
      }
    }

    RelayCommand<CancelEventArgs> _closing;

    /// <summary>
    /// Bound to the window's closing event, so OnClosing can veto the close by setting
    /// CancelEventArgs.Cancel.
    /// </summary>
    public RelayCommand<CancelEventArgs> Closing
    {
      get
      {
        if (_closing == null)
        {
          _closing = new RelayCommand<CancelEventArgs>((i) => OnClosing(i));
        }
        return _closing;
      }

    }
    #endregion

    #region Action Handlers
    /// <summary>
    /// InProgress is set before the converter is called, so a close attempted during the import
    /// asks for confirmation.
    /// </summary>
    private void OnSaveToDb()
    {
      InProgress = true;
      if (Converter.Merge)
      {
        var data = Converter.StartMergeData();
        Messenger.Default.Send(data, MessengerTokens.MergeDataStart);
      }
      else
      {
        var data = Converter.StartSiteImport();

        // A site import is only sent when the first element of the returned tuple is non-null, but
        // InProgress stays true either way.
        if (data.Item1 != null)
        {
          Console.WriteLine("StartSiteImport");
          Messenger.Default.Send(data, MessengerTokens.ImportDataStart);
        }
      }
    }

    private void OnClosing(CancelEventArgs e)
    {
      if (InProgress)
      {
        // Answering Yes closes the converter and lets the window close, while No sets Cancel and
        // keeps the window and the import running.
        if (MessageBox.Show("Do you want to close this window and interrupt the import process?", "Cancel Import", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
          Converter.Close();
        }
        else
        {
          e.Cancel = true;
        }
      }
      else
      {
        Converter.Close();
      }
    }

    /// <summary>
    /// Closing is not done here: the message asks the view to close the window, and the Closing
    /// command then runs OnClosing.
    /// </summary>
    private void OnCancel()
    {
      Messenger.Default.Send(true, MessengerTokens.CloseDataImportDialog);
    }

    private void OnImportDataProgress(string i)
    {
      Converter.ImportProgressUpdate(i);
    }

    /// <summary>
    /// Clears InProgress so the window can close without a prompt while the user resolves
    /// conflicts, and relabels the main button "_Save" for the next step.
    /// </summary>
    private void OnResolveImportConflict((List<TopLevelGroup> topLevelGroups, List<(string ElementName, string SampleName, SamplePoint Sample)> Conflicts) i)
    {
      InProgress = false;
      Console.WriteLine("ResolveImportConflict");
      ButtonTitle = "_Save";
      CloseTitle = "_Close";
      Converter.SetMergeConflictMenu(i.topLevelGroups, i.Conflicts);
    }

    /// <summary>
    /// Puts the dialog back into its starting state, with the button reading "_Import" again,
    /// before the converter finishes its own completion work.
    /// </summary>
    private void OnImportDataComplete()
    {
      InProgress = false;
      Console.WriteLine("ImportComplete");
      ButtonTitle = "_Import";
      CloseTitle = "_Close";
      Converter.ImportComplete();
    }    
    #endregion

    #region fields

    private string _buttonTitle;

    private string _closeTitle;

    #endregion
  }
}
