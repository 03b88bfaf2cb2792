/*
 * View model for a CSV import dialog that turns rows of a CSV file into SamplePoint objects under
 * one pair of parent group ids. The user selects a stored column mapping or builds one from a
 * file's first line, then loads the file's rows into RawData and imports them. File picking,
 * database saves and deletes, and sample-data display are handled elsewhere: this class sends
 * requests on MessengerTokens and reacts to the matching completion messages. ListEnabled is
 * cleared while a save or delete round trip is pending and restored by the completion or cancel
 * handler.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Help = OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers.MessengerTokens;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class CsvImportDialogViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Copied onto every imported SamplePoint as ParentTopLevelGroupId and
        /// ParentSecondLevelGroupId.
        /// </summary>
        private int top, sec;

        private string delimiter;
        private bool hasHeaders;
        private CSVMappingModel _CurrentMapping;
        private string _SaveStatus;
        private string loadedPoints;

        /// <summary>
        /// False while a save or delete request is awaiting its reply, so the selection cannot
        /// change underneath it.
        /// </summary>
        private bool listEnabled;

        #endregion Fields

        #region Properties

        public string Delimiter
        {
            get => delimiter;
            set => Set(() => Delimiter, ref delimiter, value);
        }

        public bool HasHeaders
        {
            get => hasHeaders;
            set => Set(() => HasHeaders, ref hasHeaders, value);
        }

        /// <summary>
        /// Supplies the property profiles used to build column models and, through ImportToSPPV, to
        /// convert cell text into property values.
        /// </summary>
        public LevelConfig Config { get; private set; }
        /// <summary>
        /// One split, quote-trimmed string array per data row, without the header line; each
        /// LoadCsvData call clears and refills it.
        /// </summary>
        public List<string[]> RawData { get; set; }
        public ObservableCollection<CSVMappingModel> Mappings { get; set; }

        public CSVMappingModel CurrentMapping
        {
            get => _CurrentMapping;
            // With a null mapping the delimiter falls back to the current culture's list separator
            // and headers to false. Re-raising CanExecuteChanged keeps the Save, Load, Delete and
            // Import buttons in step with the selection.
            set
            {
                Set(() => CurrentMapping, ref _CurrentMapping, value);
                Delimiter = (value != null) ? value.Delimiter : CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                HasHeaders = (value != null) ? value.HasHeaders : false;
                SaveCSVMapping.RaiseCanExecuteChanged();
                LoadCSVFile.RaiseCanExecuteChanged();
                DeleteCSVMapping.RaiseCanExecuteChanged();
                Import.RaiseCanExecuteChanged();
            }
        }

        public string SaveStatus
        {
            get => _SaveStatus;
            set => Set(() => SaveStatus, ref _SaveStatus, value);
        }

        public string LoadedPoints
        {
            get => loadedPoints;
            // Import is re-evaluated here because LoadedPoints changes whenever a file has been
            // read.
            set
            {
                Set(() => LoadedPoints, ref loadedPoints, value);
                Import.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// True once LoadCsvData has stored at least one row; CanImport also requires a loaded
        /// mapping.
        /// </summary>
        public bool ReadyToImport => RawData.Any();

        public bool ListEnabled
        {
            get => listEnabled;
            set => Set(() => ListEnabled, ref listEnabled, value);
        }

        #endregion Properties

        #region Relay Commands

        private RelayCommand _loadCSVMapping;
        private RelayCommand _saveCSVMapping;
        private RelayCommand _deleteCSVMapping;
        private RelayCommand _loadCSVFile;
        private RelayCommand _import;
        private RelayCommand _cancel;
        private RelayCommand<System.ComponentModel.CancelEventArgs> _closing;

        public RelayCommand LoadCSVMapping
        {
            get
            {
                // Each command is created on first access and cached, so bindings always see the
                // same instance.
                _loadCSVMapping = _loadCSVMapping ?? new RelayCommand(() => OnLoadCSVMapping());
                return _loadCSVMapping;
            }
        }

        public RelayCommand SaveCSVMapping
        {
            get
            {
                // Save and LoadCSVFile are enabled only when IsMappingLoaded holds, i.e. a
                // selected mapping that has IsLoaded set.
                _saveCSVMapping = _saveCSVMapping ?? new RelayCommand(() => OnSaveCsvMapping(), () => IsMappingLoaded());
                return _saveCSVMapping;
            }
        }

        public RelayCommand DeleteCSVMapping
        {
            get
            {
                // No CanExecute here; OnDeleteCsvMapping checks for a null selection itself.
                _deleteCSVMapping = _deleteCSVMapping ?? new RelayCommand(() => OnDeleteCsvMapping());
                return _deleteCSVMapping;
            }
        }

        public RelayCommand LoadCSVFile
        {
            get
            {
                _loadCSVFile = _loadCSVFile ?? new RelayCommand(() => OnLoadCSVFile(), () => IsMappingLoaded());
                return _loadCSVFile;
            }
        }

        public RelayCommand Import
        {
            get
            {
                _import = _import ?? new RelayCommand(() => OnImport(), () => CanImport());
                return _import;
            }
        }

        public RelayCommand Cancel
        {
            get
            {
                _cancel = _cancel ?? new RelayCommand(() => OnCancel());
                return _cancel;
            }
        }

        public RelayCommand<System.ComponentModel.CancelEventArgs> Closing
        {
            get
            {
                // Receives the window's CancelEventArgs so OnClosing can veto the close.
                _closing = _closing ??
                           new RelayCommand<System.ComponentModel.CancelEventArgs>(i => OnClosing(i));
                return _closing;
            }
        }

        #endregion Relay Commands

        #region CTOR

        /// <summary>
        /// Wraps each stored mapping in a CSVMappingModel and selects the first, which through the
        /// CurrentMapping setter also sets Delimiter and HasHeaders; with no stored mappings those
        /// two get defaults directly.
        /// </summary>
        public CsvImportDialogViewModel(int t, int s, CsvMappingCollection mappings, LevelConfig config)
        {
            //set parent in hirach ids as passed

            top = t;
            sec = s;

            Config = config;

            SaveStatus = "";
            LoadedPoints = "";

            //init the csvMapping collection
            Mappings = new ObservableCollection<CSVMappingModel>();
            if (mappings.Any())
            {
                foreach (CsvMapping mapping in mappings)
                {
                    CSVMappingModel m = new CSVMappingModel(mapping, config.SPP.PropertyProfiles.Values.ToList());
                    Mappings.Add(m);
                }
                CurrentMapping = Mappings.First();
            }
            else
            {
                //if mappings are new, need to set defaults
                Delimiter = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                // Assigns the backing field, so no change notification is raised for this default.
                hasHeaders = false;
            }

            ListEnabled = true;
            RawData = new List<string[]>();

            //register for messages
            Messenger.Default.Register<(string, bool)>(this, MessengerTokens.CSVSearchComplete, i => OnSearchComplete(i));
            Messenger.Default.Register<(int, bool)>(this, MessengerTokens.SaveCsvMappingToDbComplete, i => OnSaveCsvMappingComplete(i));
            Messenger.Default.Register<int>(this, MessengerTokens.DeleteCsvMappingFromDbComplete, i => OnDeleteCsvMappingComplete(i));
            Messenger.Default.Register<string>(this, MessengerTokens.DeleteCsvMappingFromDbCancelled, i => OnDeleteCsvMappingCancelled());
        }

        #endregion CTOR

        #region Message Handlers

        private void OnLoadCSVMapping()
        {
            SaveStatus = "";
            // Sending true asks for a file whose first line will define a new mapping.
            Messenger.Default.Send(true, MessengerTokens.CSVSearch);
        }

        private void OnLoadCSVFile()
        {
            LoadedPoints = "";
            // Sending false asks for a data file to read with the current mapping.
            Messenger.Default.Send(false, MessengerTokens.CSVSearch);
        }

        /// <summary>
        /// The dialog closes only when ImportSP returned at least one point; on failure ImportSP
        /// has already set SaveStatus and the dialog stays open.
        /// </summary>
        private void OnImport()
        {
            SaveStatus = "";
            List<SamplePoint> ImportSPs = ImportSP();
            if (ImportSPs.Any())
            {
                Messenger.Default.Send(ImportSPs, MessengerTokens.ImportSPFromCsvComplete);
                Messenger.Default.Send(true, MessengerTokens.CloseCsvImportDialog);
            }
        }

        private bool CanImport()
        {
            return (CurrentMapping != null && CurrentMapping.IsLoaded && RawData.Any());
        }

        private void OnClosing(System.ComponentModel.CancelEventArgs i)
        {
            // Asks for confirmation only when some mapping reports IsDirty; answering No sets
            // Cancel and keeps the window open.
            if (Mappings.Any(x => x.IsDirty))
            {
                var res = System.Windows.MessageBox.Show("There are unsaved changes in the editor." +
                    Environment.NewLine + "Do you wish to close the window without saving?", "Close",
                                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation);
                i.Cancel = res == System.Windows.MessageBoxResult.No;
            }
        }

        private void OnCancel()
        {
            Messenger.Default.Send(true, Help.CloseCsvImportDialog);
        }

        /// <summary>
        /// An Id above zero means the mapping is already stored, so the flag false requests an
        /// update and true an insert. Columns are marked clean before the reply arrives.
        /// </summary>
        public void OnSaveCsvMapping()
        {
            ListEnabled = false;
            CsvMapping mapping = CurrentMapping.GetCsvMapping();

            foreach (CsvColumnModel c in CurrentMapping.ColumnsList)
                c.IsDirty = false;

            if (mapping.Id > 0) // update existing mapping
                Messenger.Default.Send((mapping, false), Help.SaveCsvMappingToDB);
            else // save new mapping
                Messenger.Default.Send((mapping, true), Help.SaveCsvMappingToDB);
        }

        /// <summary>
        /// A stored mapping (MappingId above zero) goes through a confirmation round trip, leaving
        /// the list disabled until the delete completes or is cancelled. An unsaved mapping is
        /// simply removed from the list here.
        /// </summary>
        public void OnDeleteCsvMapping()
        {
            if (CurrentMapping != null)
            {
                ListEnabled = false;
                if (CurrentMapping.MappingId > 0)
                {
                    CsvMapping mapping = CurrentMapping.GetCsvMapping();
                    Messenger.Default.Send(mapping, Help.DeleteCsvMappingConfirm);
                }
                else
                {
                    Mappings.Remove(CurrentMapping);
                    ListEnabled = true;
                }
            }
        }

        private void OnSearchComplete((string Path, bool LoadMapping) i)
        {
            // A path that does not name an existing file is ignored with no status message.
            if (File.Exists(i.Path))
            {
                try
                {
                    if (i.LoadMapping)
                        LoadCsvMapping(i.Path);
                    else
                        LoadCsvData(i.Path);
                }
                catch
                {
                    // Only exceptions that escape the load methods reach here; LoadCsvData reports
                    // its own failures with a message box.
                    if (i.LoadMapping)
                        SaveStatus = $"Failed to parse CSV";
                    else
                        SaveStatus = $"Failed to load CSV data to current mapping";
                }
            }
        }

        private void OnSaveCsvMappingComplete((int Id, bool IsNew) i)
        {
            // Storing the new Id makes the next save of this mapping an update instead of another
            // insert.
            if (i.IsNew)
                CurrentMapping.MappingId = i.Id;

            foreach (CsvColumnModel c in CurrentMapping.ColumnsList)
                c.IsDirty = false;

            var type = i.IsNew ? $"Save" : $"Update";
            // Any non-negative Id counts as success, e.g. (5, true) gives "Save Mapping : OK" and
            // (-1, false) gives "Update Mapping : Error".
            var status = (i.Id >= 0) ? $"OK" : $"Error";

            SaveStatus = $"{type} Mapping : {status}";
            ListEnabled = true;
        }

        private void OnDeleteCsvMappingComplete(int i)
        {
            var type = $"Delete";
            var status = $"OK";

            // A negative result keeps the mapping in the list and reports Error.
            if (i >= 0)
                Mappings.Remove(CurrentMapping);
            else
                status = $"Error";

            SaveStatus = $"{type} Mapping : {status}";
            ListEnabled = true;
        }

        private void OnDeleteCsvMappingCancelled()
        {
            ListEnabled = true;
        }

        #endregion Message Handlers

        #region Methods

        private bool IsMappingLoaded()
        {
            return (CurrentMapping != null && CurrentMapping.IsLoaded);
        }

        /// <summary>
        /// Builds a new mapping from the file's first line, using the Delimiter and HasHeaders
        /// currently shown, adds and selects it, then reads the same file again as data.
        /// </summary>
        public void LoadCsvMapping(string filepath)
        {
            CSVMappingModel map = new CSVMappingModel(Delimiter, HasHeaders);
            Mappings.Add(map);
            CurrentMapping = map;

            LoadedPoints = "";

            //attempt to load the first line to create a new scheme -> headers if declared, or just sequential Column#

            using (StreamReader sr = new StreamReader(filepath))
            {
                SamplePointProfileModel spp = Config.SPP;

                CurrentMapping.IsLoaded = true;
                // On an empty file ReadLine returns null and the resulting exception propagates to
                // OnSearchComplete.
                string[] dataline = sr.ReadLine().Split(CurrentMapping.Delimiter)
                   .Select(x => x.Trim('\"')).ToArray();

                // Without headers, columns are named by index: Column0, Column1 and so on.
                string name = CurrentMapping.HasHeaders ? dataline[0] : $"Column{0}";
                CurrentMapping.ColumnsList.Add(new CsvColumnModel(0, name,
                        spp.PropertyProfiles.Values.ToList()));

                // Columns after the first are assigned property profiles in the dictionary's key
                // order, one each; when profiles run out the remaining columns get no column
                // model. For example, 5 fields and 3 profiles produce columns 0 to 3.
                Queue<int> props = new Queue<int>(spp.PropertyProfiles.Keys);

                for (int i = 1; i < dataline.Length; i++)
                {
                    if (!props.Any())
                        break;

                    name = CurrentMapping.HasHeaders ? dataline[i] : $"Column{i}";
                    int pro = props.Dequeue();

                    CurrentMapping.ColumnsList.Add(new CsvColumnModel(i, name,
                        spp.PropertyProfiles[pro].Property.Id, spp.PropertyProfiles.Values.ToList()));
                }
            }

            LoadCsvData(filepath);

            SaveCSVMapping.RaiseCanExecuteChanged();
            LoadCSVFile.RaiseCanExecuteChanged();
            Import.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Clears RawData, skips the first line when HasHeaders is set, sends the first data row on
        /// UpdateMappingSampleData for preview, then appends every data row. A file with a header
        /// and 10 rows reports "10 points parsed from file".
        /// </summary>
        public void LoadCsvData(string filepath)
        {
            try
            {
                using (StreamReader sr = new StreamReader(filepath))
                {
                    //clear rawdata to make way for new file data
                    RawData.Clear();

                    string line = sr.ReadLine();
                    string[] dataline = line.Split(CurrentMapping.Delimiter)
                       .Select(x => x.Trim('\"')).ToArray();
                    if (CurrentMapping.HasHeaders)
                    {
                        //throw away header line and grab again
                        line = sr.ReadLine();
                        dataline = line.Split(CurrentMapping.Delimiter)
                       .Select(x => x.Trim('\"')).ToArray();
                    }
                    //send row to mapping model to add sample data
                    Messenger.Default.Send<string[]>(dataline, Help.UpdateMappingSampleData);

                    //add row to rawdata for later import to SP
                    RawData.Add(dataline);

                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] data = line.Split(CurrentMapping.Delimiter)
                           .Select(x => x.Trim('\"')).ToArray();

                        //add row to rawdata for later import to SP
                        RawData.Add(data);
                    }
                    LoadedPoints = string.Format($"{ RawData.Count} points parsed from file");
                }
            }
            catch (Exception)
            {
                // Any failure, such as a locked file or a header-only file, ends here and does not
                // reach the caller's catch.
                System.Windows.MessageBox.Show($"Failed to load {filepath}. Check it is not already open");
            }
        }

        /// <summary>
        /// Produces one SamplePoint per row of RawData, with Order counting from 0 in file order.
        /// </summary>
        public List<SamplePoint> ImportSP()
        {
            int Order = 0;
            SaveStatus = "";
            List<SamplePoint> SPs = new List<SamplePoint>();

            try
            {
                foreach (string[] csvRow in RawData)
                {
                    SamplePoint SP = new SamplePoint
                    {
                        ParentTopLevelGroupId = top,
                        ParentSecondLevelGroupId = sec,
                        Order = Order
                    };
                    foreach (CsvColumnModel col in CurrentMapping.ColumnsList)
                    {
                        // ColumnOrder is the field index in the row; the ID column sets the label
                        // and every other column is converted into a property value.
                        int i = col.ColumnOrder;
                        //the ID column holds the label
                        if (col.IsIDColumn)
                        {
                            SP.Label = csvRow[i];
                        }
                        else // this is a property
                        {
                            SP.PropertyList.Add(col.ImportToSPPV(csvRow[i], Config));
                        }
                    }
                    SPs.Add(SP);
                    Order++;
                }
                return SPs;
            }
            catch
            {
                SaveStatus = $"Failed to import IDs using current mapping and loaded data";
                return new List<SamplePoint>();
            }
        }

        #endregion Methods
    }
}
