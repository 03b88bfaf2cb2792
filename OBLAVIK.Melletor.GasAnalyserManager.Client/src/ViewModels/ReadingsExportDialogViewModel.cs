/*
 * View model for a dialog that manages readings export mappings and exports the current readings
 * with the selected mapping. A mapping is a column layout, a file type and a destination. The
 * constructor stores its inputs and starts loading the mappings. It then subscribes to messenger
 * tokens, through which the view reports cancel or save of an edit and the results of the map-file
 * open and save dialogs. Every command except Closing is disabled while a mapping is being edited.
 * Starting an edit snapshots the selected mapping so that a cancel can restore it. An export
 * checks the mapping, builds a file name, creates a temporary file and then moves it to disk,
 * uploads it or emails it, reporting the outcome through ExportError or IsExportSuccessful.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// The can-execute checks of the commands read Selected and IsNotEditing, so any code that
    /// changes either of them must also call RaiseCanExecuteChanged on the dependent commands, or
    /// bound buttons keep their old enabled state.
    /// </summary>
    public class ReadingsExportDialogViewModel : ModelBase
    {
        #region Private members

        /// <summary>
        /// Backing fields for the command properties. Each getter creates its command on first
        /// access and returns that same instance afterwards, so a RaiseCanExecuteChanged call
        /// through the property reaches the command the view is bound to.
        /// </summary>
        private RelayCommand _new;
        private RelayCommand _edit;
        private RelayCommand _delete;
        private RelayCommand _importmap;
        private RelayCommand _exportmap;
        private RelayCommand _export;
        private RelayCommand<CancelEventArgs> _closing;
        private bool isMappingNameFocussed;
        private Guid CurrentUser;
        /// <summary>
        /// Reading properties from which available columns are built. The constructor sets this
        /// from the caller, and Initialise replaces it with the service's list before any mapping
        /// is created from it.
        /// </summary>
        private List<ReadingProperty> ReadingPropertyList;
        private GasAnalyserManagerService gamService;
        /// <summary>
        /// Used for yes/no prompts and error messages. Callers compare its result with default to
        /// decide whether to proceed.
        /// </summary>
        private readonly IMessageBox confirmationPrompt;
        /// <summary>
        /// Readings written by OnExportReadings; they are also passed to the mapping's file name
        /// template.
        /// </summary>
        private List<ReadingModel> ReadingsToExport;
        /// <summary>
        /// Supplies the model name and the firmware and software versions copied into the export
        /// settings.
        /// </summary>
        private LSGAMExportInstrumentData instrumentData;
        /// <summary>
        /// Snapshot taken by OnEditMapping. OnCancelEdit copies its fields back and then sets it to
        /// null, so null means there is no snapshot to restore.
        /// </summary>
        private ReadingsExportModel copyOfSelectedMapping;
        /// <summary>
        /// Clones of the selected mapping's ReadingColumns taken at the start of an edit, restored
        /// by OnCancelEdit.
        /// </summary>
        private List<ExportColumnModel> copyOfColumnsAv;
        /// <summary>
        /// Clones of the selected mapping's MapColumns taken at the start of an edit, restored by
        /// OnCancelEdit.
        /// </summary>
        private List<ExportColumnModel> copyOfColumnsSl;
        private ReadingsExportModel selectedMapping;
        private string _exportError;
        private bool isEditing;
        private string exportFileName;
        private Uri exportFileNameUri;
        private bool isExportSuccessful;
        private Task initialisationTask;

        #endregion Private members

        #region Public properties

        /// <summary>
        /// Adds a new mapping. Like Import and Export, this command depends only on the editing
        /// state, which is why the Selected setter does not refresh it. The trailing false is
        /// MvvmLight's keepTargetAlive flag.
        /// </summary>
        public RelayCommand New
        {
            get
            {
                return _new
                    ?? (_new =
                            new RelayCommand(OnNewMapping, () => { return IsNotEditing; }, false));
            }
        }

        /// <summary>
        /// Needs a selection and no edit in progress.
        /// </summary>
        public RelayCommand EditCommand
        {
            get
            {
                return _edit
                    ?? (_edit =
                            new RelayCommand(OnEditMapping, () => Selected != null && IsNotEditing,
                                false));
            }
        }

        public RelayCommand DeleteCommand
        {
            get
            {
                // The lambda discards the task returned by OnDeleteMapping, so the command returns
                // as soon as that method reaches its first await.
                return _delete
                    ?? (_delete =
                            new RelayCommand(() => OnDeleteMapping(), () => Selected != null && IsNotEditing,
                                false));
            }
        }

        public RelayCommand ImportMapCommand
        {
            get
            {
                return _importmap
                    ?? (_importmap =
                            new RelayCommand(OnImportMapping, () => { return IsNotEditing; }, false));
            }
        }

        public RelayCommand ExportMapCommand
        {
            get
            {
                return _exportmap
                    ?? (_exportmap =
                            new RelayCommand(OnExportMapping, () => Selected != null && IsNotEditing,
                                false));
            }
        }

        /// <summary>
        /// The returned task is discarded, so export failures surface only through ExportError,
        /// which OnExportReadings sets in its own catch block.
        /// </summary>
        public RelayCommand Export
        {
            get
            {
                return _export
                    ?? (_export =
                            new RelayCommand(() => OnExportReadings(), () => { return IsNotEditing; }, false));
            }
        }

        /// <summary>
        /// Receives the window's CancelEventArgs; OnClosing may set Cancel on it to keep the window
        /// open.
        /// </summary>
        public RelayCommand<CancelEventArgs> Closing
        {
            get
            {
                return _closing ?? (_closing =
                                        new RelayCommand<CancelEventArgs>(
                                            i =>
                                            {
                                                OnClosing(i);
                                            }, false));
            }
        }

        /// <summary>
        /// Set to true after a mapping is created or imported, so the view can move focus to the
        /// mapping name field.
        /// </summary>
        public bool IsMappingNameFocussed
        {
            get => this.isMappingNameFocussed;
            set => this.Set(ref this.isMappingNameFocussed, value);
        }

        public ObservableCollection<ReadingsExportModel> Mappings { get; set; }

        public ReadingsExportModel Selected
        {
            get => this.selectedMapping;
            // After storing the value, this refreshes only the commands whose can-execute checks
            // read Selected.
            set
            {
                this.Set(() => Selected, ref this.selectedMapping, value);
                this.EditCommand.RaiseCanExecuteChanged();
                this.DeleteCommand.RaiseCanExecuteChanged();
                this.ExportMapCommand.RaiseCanExecuteChanged();
            }
        }

        public string ExportError
        {
            get => this._exportError;
            set => this.Set(() => ExportError, ref this._exportError, value);
        }

        public bool IsEditing
        {
            get => this.isEditing;
            // IsNotEditing is computed from isEditing, so its change notification is raised here
            // by name once the backing field has been updated.
            set
            {
                this.Set(ref this.isEditing, value);
                this.IsNotEditing = !value;
                this.RaisePropertyChanged("IsNotEditing");
            }
        }

        /// <summary>
        /// Negation of isEditing. Bound views and every command's can-execute check read it.
        /// </summary>
        public bool IsNotEditing
        {
            get => !this.isEditing;
            set
            {
            }
        }

        public string ExportFileName
        {
            get => this.exportFileName;
            // For display, values longer than 50 characters are reduced to their file name part.
            // For example, a 60-character path ending in "run1.csv" is stored as "run1.csv", and
            // the full path goes to ExportFileNameUri. An empty value sets the display name to
            // empty and leaves ExportFileNameUri unchanged.
            set
            {
                string shortname;
                if (value.Length > 50)
                {
                    shortname = Path.GetFileName(value) ?? "";
                }
                else
                {
                    shortname = value;
                }

                this.Set(ref this.exportFileName, shortname);
                if (!string.IsNullOrEmpty(value))
                {
                    // The full value must parse as an absolute URI, such as a rooted file path.
                    // The Uri constructor throws for a relative path.
                    this.ExportFileNameUri = new Uri(value ?? "");
                }
            }
        }

        public Uri ExportFileNameUri
        {
            get => this.exportFileNameUri;
            set => this.Set(ref this.exportFileNameUri, value);
        }

        public bool IsExportSuccessful
        {
            get => this.isExportSuccessful;
            set => this.Set(ref this.isExportSuccessful, value);
        }

        #endregion Public properties

        #region Public and protected methods

        /// <summary>
        /// With test set, mappings are built synchronously from the supplied property list.
        /// Otherwise they are loaded from the service without blocking the constructor.
        /// </summary>
        public ReadingsExportDialogViewModel(
            GasAnalyserManagerService service,
            Guid User,
            List<ReadingModel> list,
            List<ReadingProperty> readingPropertyList,
            ReadingsExportConfigCollection readingsExports,
            LSGAMExportInstrumentData data,
            IMessageBox confirmationPrompt,
            bool test = false)
        {
            this.confirmationPrompt = confirmationPrompt;
            this.CurrentUser = User;
            this.ReadingsToExport = list;
            this.ReadingPropertyList = readingPropertyList;
            this.gamService = service;
            this.instrumentData = data;
            if (!test)
            {
                // Initialise runs synchronously until its first await, so Mappings already exists,
                // still empty, when the constructor returns. It is filled once the reading
                // properties arrive.
                TaskUtilities.FireAndForgetSafeAsync(this.Initialise(readingsExports), null);
            }
            else
            {
                this.InitialiseTest();
            }

            // Each handler is keyed by a token. The cancel and save handlers ignore the string
            // payload. The search-complete payload is parsed as JSON text, and the save-complete
            // payload is used as a file path.
            Messenger.Default.Register<string>(this,
                MessengerTokens.CancelReadingsExportMappingsEdit,
                i =>
                {
                    this.OnCancelEdit();
                });

            Messenger.Default.Register<string>(this,
                MessengerTokens.SaveReadingsExportMappingsEdit,
                i =>
                {
                    this.OnSaveEdit();
                });

            Messenger.Default.Register<string>(this,
                MessengerTokens.MapFileSearchComplete,
                i =>
                {
                    this.OnMapFileSearchComplete(i);
                });

            Messenger.Default.Register<string>(this,
                MessengerTokens.MapFileSaveComplete,
                i =>
                {
                    this.OnMapFileSaveComplete(i);
                });
        }

        /// <summary>
        /// Reading properties are fetched first because every mapping's column list is built from
        /// them. Each stored configuration is then wrapped and the default mapping is selected, or
        /// the first mapping if none is default. When the collection is empty, nothing is selected
        /// and the edit, delete and map-export commands stay disabled.
        /// </summary>
        private async Task Initialise(ReadingsExportConfigCollection exportConfigurationsList)
        {
            this.Mappings = new ObservableCollection<ReadingsExportModel>();

            this.ReadingPropertyList = await this.gamService.GetAllReadingPropertiesAsync();
            if (exportConfigurationsList.Any())
            {
                foreach (ReadingsExportConfig exportconfig in exportConfigurationsList)
                {
                    this.Mappings.Add(new ReadingsExportModel(
                        exportconfig,
                        this.CreateColumnsList(this.ReadingPropertyList)));
                }

                this.Selected = this.Mappings.FirstOrDefault(x => x.IsDefault) ??
                                this.Mappings.First();
            }
        }

        /// <summary>
        /// Creates one new mapping from the property list passed to the constructor and selects it.
        /// No service call is made.
        /// </summary>
        private void InitialiseTest()
        {
            this.Mappings = new ObservableCollection<ReadingsExportModel>();
            this.Mappings.Add(new ReadingsExportModel(this.CreateColumnsList(this.ReadingPropertyList)));
            this.Selected = this.Mappings.FirstOrDefault(x => x.IsDefault) ??
                            this.Mappings.First();
        }

        /// <summary>
        /// Columns are numbered consecutively in ExportOrder: ID is 0 and Instrument is 1, then the
        /// properties follow in list order, and TimeStamp comes last. With three properties, these
        /// get 2, 3 and 4, and TimeStamp gets 5. A property with a ChannelId becomes an
        /// InstrumentChannel column whose Id is that ChannelId. A property without one becomes a
        /// Reading column whose Id is the property's own Id.
        /// </summary>
        private List<ExportColumn> CreateColumnsList(List<ReadingProperty> properties)
        {
            int ctr = 0;
            var result = new List<ExportColumn>();
            result.Add(new ExportColumn { Name = "ID", Type = ExportColumnType.Samplepoint, ExportOrder = ctr });
            ctr++;
            result.Add(new ExportColumn
            {
                Name = "Instrument",
                Type = ExportColumnType.InstrumentSerialNumber,
                ExportOrder = ctr
            });
            ctr++;

            foreach (var p in properties)
            {
                result.Add(new ExportColumn
                {
                    Name = p.Name,
                    Type = p.ChannelId != null
                        ? ExportColumnType.InstrumentChannel
                        : ExportColumnType.Reading,
                    Id = p.ChannelId == null ? p.Id : p.ChannelId,
                    ExportOrder = ctr,
                    UoMName = p.UoMName
                });
                ctr++;
            }

            result.Add(new ExportColumn
            {
                Name = "TimeStamp",
                Type = ExportColumnType.TimeStamp,
                ExportOrder = ctr
            });

            return result;
        }

        private async Task UploadToFTP(UploadFileData data)
        {
            await this.gamService.UploadFileAsync(data);
        }
        #endregion Public and protected methods

        #region Private: Command Events

        /// <summary>
        /// The new mapping is added, selected and put into edit mode at once. Unlike OnEditMapping,
        /// no snapshot is taken here.
        /// </summary>
        private void OnNewMapping()
        {
            var x = new ReadingsExportModel(this.CreateColumnsList(this.ReadingPropertyList));
            this.Mappings.Add(x);
            this.Selected = x;
            this.IsEditing = true;
            this.Selected.IsEditing = true;
            this.IsMappingNameFocussed = true;
        }

        /// <summary>
        /// Takes a snapshot of the mapping, plus separate clones of each column in both lists, so
        /// OnCancelEdit can restore them. ToList copies the collection before it is iterated.
        /// </summary>
        private void OnEditMapping()
        {
            this.IsEditing = true;
            this.Selected.IsEditing = true;
            this.copyOfSelectedMapping = Cloner<ReadingsExportModel>.Clone(this.Selected);

            this.copyOfColumnsAv = new List<ExportColumnModel>();
            foreach (var c in this.Selected.ReadingColumns.ToList())
            {
                this.copyOfColumnsAv.Add(Cloner<ExportColumnModel>.Clone(c));
            }

            this.copyOfColumnsSl = new List<ExportColumnModel>();
            foreach (var c in this.Selected.MapColumns.ToList())
            {
                this.copyOfColumnsSl.Add(Cloner<ExportColumnModel>.Clone(c));
            }
        }

        private async Task OnDeleteMapping()
        {
            // Deletion proceeds only when a mapping is selected and the prompt returns default.
            // The mapping is removed locally only when the service result's Value is 0.
            if (this.Selected != null
                && this.confirmationPrompt.Prompt(
                    "Are you sure you wish to delete " + this.Selected.ConfigName + "?")
                == default)
            {
                var res = await this.gamService
                    .DeleteExportMappingAsync(this.Selected.GetExportConfig());
                if (res.Value == 0)
                {
                    // The index of the item is read before removal so a neighbour can be selected.
                    // For example, deleting index 2 of three mappings leaves a count of 2, so pos
                    // is clamped to 1. Deleting the only mapping gives -1 and clears the
                    // selection.
                    int pos = this.Mappings.IndexOf(this.Selected);
                    this.Mappings.Remove(this.Selected);
                    if (pos >= this.Mappings.Count)
                    {
                        pos = this.Mappings.Count - 1;
                    }

                    this.Selected = pos >= 0 ? this.Mappings[pos] : null;
                }
            }
        }

        /// <summary>
        /// For disk destinations, environment variables in the save location are expanded and the
        /// path is checked before saving. Other destinations skip straight to the save.
        /// </summary>
        private void OnSaveEdit()
        {
            if (this.Selected.ExportTo == ExportLocation.Disk)
            {
                var path = Environment.ExpandEnvironmentVariables(this.Selected.SaveLocation);
                // A path with no root, or whose root is only a separator such as "\Exports", is
                // treated as relative to the current directory.
                if (!Path.IsPathRooted(path) ||
                    Path.GetPathRoot(path).Equals(
                        Path.DirectorySeparatorChar.ToString(),
                        StringComparison.Ordinal))

                {
                    // A non-default answer keeps the mapping in edit mode and marks it dirty, so
                    // the closing check still warns about it.
                    if (this.confirmationPrompt.Prompt(
                            "The specified path is relative to the current directory."
                            + "The files may not be saved where you expect."
                            + "Do you wish to continue?")
                        != default)
                    {
                        // return in edit state
                        this.Selected.IsDirty = true;
                        this.Selected.IsEditing = true;
                        this.IsEditing = true;

                        this.DeleteCommand.RaiseCanExecuteChanged();
                        this.EditCommand.RaiseCanExecuteChanged();
                        return;
                    }
                }

                // The folder is created only when it is missing and the prompt returns default. If
                // creation fails, an error is shown but the save below still goes ahead.
                if (
                    !Directory.Exists(path)
                    && (this.confirmationPrompt.Prompt("Do you wish to create the specified folder?")
                        == default))
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch
                    {
                        this.confirmationPrompt.ErrorMsg(
                            "Could not create " + path
                            + ", check if you have the correct permissions");
                    }
                }
            }

            // The edit flags are cleared before the mapping is sent on the save-to-database token.
            // The refreshes below restore the command states that depend on editing.
            this.Selected.IsDirty = false;
            this.Selected.IsEditing = false;
            Messenger.Default.Send(
                this.Selected,
                MessengerTokens.SaveReadingsExportMappingsToDB);
            this.IsEditing = false;

            this.DeleteCommand.RaiseCanExecuteChanged();
            this.EditCommand.RaiseCanExecuteChanged();
            this.ImportMapCommand.RaiseCanExecuteChanged();
            this.ExportMapCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Clears the previous status and asks the view to show an open-file dialog. The chosen
        /// file's contents come back through the MapFileSearchComplete token.
        /// </summary>
        private void OnImportMapping()
        {
            this.IsExportSuccessful = false;
            this.ExportFileName = string.Empty;
            this.ExportError = string.Empty;
            Messenger.Default.Send("", MessengerTokens.MapFileSearch);
        }

        /// <summary>
        /// Clears the previous status and asks the view for a destination. The chosen path comes
        /// back through the MapFileSaveComplete token.
        /// </summary>
        private void OnExportMapping()
        {
            this.IsExportSuccessful = false;
            this.ExportFileName = string.Empty;
            this.ExportError = string.Empty;
            Messenger.Default.Send("", MessengerTokens.MapFileSave);
        }

        private void OnMapFileSearchComplete(string i)
        {
            try
            {
                // Null values in the JSON are ignored, so the model keeps its own values for those
                // members.
                ReadingsExportModel item = JsonConvert.DeserializeObject<ReadingsExportModel>(
                    i,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                // Id -1 marks the imported mapping as unsaved. OnCancelEdit removes such a mapping
                // instead of restoring it.
                item.Id = -1;
                this.Mappings.Add(item);
                this.Selected = item;
                this.IsEditing = true;
                this.Selected.IsEditing = true;
                this.IsMappingNameFocussed = true;
            }
            catch (Exception e)
            {
                this.ExportError = "Error importing map from file";
            }
        }

        private void OnMapFileSaveComplete(string i)
        {
            // The selected mapping is written as JSON, the same format OnMapFileSearchComplete
            // reads. ExportFileName is set before the write, so the path is shown even if the
            // write fails.
            var fileContent = JsonConvert.SerializeObject(this.Selected);
            this.ExportFileName = i;
            try
            {
                File.WriteAllText(i, fileContent);
                this.IsExportSuccessful = true;
            }
            catch (Exception e)
            {
                this.ExportError = "Error writing to file";
            }
        }

        /// <summary>
        /// Checks the selected mapping, builds the file, delivers it to the configured destination
        /// and reports the outcome. Every early exit sets ExportError, and IsExportSuccessful
        /// becomes true only when the final result is Success.
        /// </summary>
        private async Task OnExportReadings()
        {
            try
            {
                this.IsExportSuccessful = false;
                this.ExportFileName = string.Empty;
                this.ExportError = string.Empty;
                // check we have everything we need
                var exportResult = ExportResult.Success;
                ExportOptions options = ExportOptions.None;
                // Each of these file types asks the exporter for one extra header row. Any other
                // type uses no options.
                if (this.Selected.FileType == ExportType.DWSIM)
                {
                    options = ExportOptions.GenerateHeaderSerialRow;
                }
                else if (this.Selected.FileType == ExportType.RunGas)
                {
                    options = ExportOptions.GenerateHeaderUOMRow;
                }
                else if (this.Selected.FileType == ExportType.MPR)
                {
                    options = ExportOptions.GenerateHeaderChannelRow;
                }

                // The checks run in order, and each failure overwrites the previous one, so the
                // last failure wins. For example, an empty template together with no selected
                // columns reports "No columns selected for export".
                if (string.IsNullOrWhiteSpace(this.Selected.FileNameTemplate))
                {
                    exportResult = ExportResult.FilenameTemplateIsEmpty;
                }

                if (string.IsNullOrWhiteSpace(this.Selected.SaveLocation))
                {
                    exportResult = ExportResult.SaveLocationNotSpecified;
                }

                if (!this.Selected.MapColumns.Any())
                {
                    exportResult = ExportResult.NoColumnsSelected;
                }

                // The file name comes from the mapping's template applied to the readings being
                // exported.
                var filename = this.Selected.GetFilenameFromTemplate(this.ReadingsToExport);

                // avoid errors if filename doesn't have proper extension, 
                // also save typing for the user
                if (string.IsNullOrWhiteSpace(Path.GetExtension(filename)))
                {
                    switch (this.Selected.FileType)
                    {
                        case ExportType.CSV:
                            filename += ".csv";
                            break;

                        case ExportType.RunGas:
                            filename += ".rungas.csv";
                            break;

                        case ExportType.DWSIM:
                            filename += ".csv";
                            break;

                        case ExportType.JSON:
                            filename += ".json";
                            break;

                        case ExportType.MPR:
                            filename += ".mpr";
                            break;

                        case ExportType.ChemCAD:
                            filename += ".csv";
                            break;

                        default:
                            exportResult = ExportResult.UnsupportedFileType;
                            break;
                    }
                }

                // A validation failure sets its message and stops here. Only Success goes on to
                // generate and deliver the file.
                switch (exportResult)
                {
                    case ExportResult.CouldNotWriteToFolder:
                        this.ExportError = "Could not write to folder";
                        return;
                    case ExportResult.ErrorWritingToFile:
                        this.ExportError = "Error writing to file";
                        return;
                    case ExportResult.FilenameTemplateIsEmpty:
                        this.ExportError = "A filename template was not specified";
                        return;
                    case ExportResult.NoColumnsSelected:
                        this.ExportError = "No columns selected for export";
                        return;
                    case ExportResult.SaveLocationNotSpecified:
                        this.ExportError = "A destination folder was not specified";
                        return;
                    case ExportResult.Success:
                        // The export input takes each reading's Reading object and the selected
                        // columns in MapColumns order.
                        var reading = new ExportReadings(
                            this.ReadingsToExport.Select(x => x.Reading).ToList(),
                            this.Selected.MapColumns.Select(x => x.Column).ToList(),
                            options);
                        var settings = new ReadingExportSettings();
                        settings.ExportType = this.Selected.FileType;
                        settings.ModelName = this.instrumentData.ModelName;
                        settings.IncludeSerialNumber = this.Selected.IncludeSerial;
                        settings.FirmwareVersion = this.instrumentData.FirmwareVersion;
                        settings.SoftwareVersion = this.instrumentData.SoftwareVersion;

                        // The exporter returns the path of a temporary file. The branches below
                        // move it, upload it or attach it to an email.
                        var temporaryFile =
                            ReadingDataExport.GenerateExportFile(reading, settings);
                        switch (this.Selected.ExportTo)
                        {
                            case ExportLocation.Disk:
                                var path =
                                    Environment.ExpandEnvironmentVariables(this.Selected
                                        .SaveLocation);
                                // Unlike OnSaveEdit, the folder is created here without a prompt.
                                if (!Directory.Exists(path))
                                {
                                    Directory.CreateDirectory(path);
                                }

                                var destfile = path + @"\" + filename;
                                this.ExportFileName = destfile;
                                // File.Move throws when the destination already exists, so an
                                // existing file with the same name is deleted first and thereby
                                // replaced.
                                if (File.Exists(destfile))
                                {
                                    File.Delete(destfile);
                                }

                                File.Move(temporaryFile, destfile);
                                break;
                            case ExportLocation.FTP:
                                var data =
                                    new UploadFileData
                                    {
                                        FileFolder = this.Selected.SaveLocation,
                                        FileName = filename
                                    };
                                var result = await this.gamService.UploadFileAsync(data)
                                    .ConfigureAwait(false);
                                // A Value above zero counts as success. Otherwise the service's
                                // message is shown and the method returns at once, before the
                                // temporary-file cleanup below.
                                if (result.Value > 0)
                                {
                                    exportResult = ExportResult.Success;
                                }
                                else
                                {
                                    this.ExportError = result.Message;
                                    return;
                                }

                                break;
                            case ExportLocation.Email:
                                var smtpdetails =
                                    await this.gamService.GetUserEmailAsync();
                                // The SMTP details come from the service for the current user.
                                // Without a server name, nothing is sent and the result becomes
                                // NoSMTPServerSet.
                                if (string.IsNullOrEmpty(smtpdetails.SMTPServer))
                                {
                                    exportResult = ExportResult.NoSMTPServerSet;
                                }
                                else
                                {
                                    exportResult =
                                        ReadingDataExport.SendtoEmail(
                                            smtpdetails,
                                            this.Selected.SaveLocation,
                                            filename,
                                            temporaryFile,
                                            (this.Selected.FileType == ExportType.CSV)
                                            || (this.Selected.FileType == ExportType.DWSIM));
                                }

                                break;
                        }

                        // Removes the temporary file after delivery. After a disk move the file no
                        // longer exists, so this check skips it.
                        if (File.Exists(temporaryFile))
                        {
                            File.Delete(temporaryFile);
                        }

                        // Maps the delivery result to a message. Only Success sets
                        // IsExportSuccessful.
                        switch (exportResult)
                        {
                            case ExportResult.CouldNotWriteToFolder:
                                this.ExportError = "Could not write to folder";
                                return;
                            case ExportResult.ErrorWritingToFile:
                                this.ExportError = "Error writing to file";
                                return;
                            case ExportResult.FilenameTemplateIsEmpty:
                                this.ExportError = "A filename template was not specified";
                                return;
                            case ExportResult.NoColumnsSelected:
                                this.ExportError = "No columns selected for export";
                                return;
                            case ExportResult.SaveLocationNotSpecified:
                                this.ExportError = "A destination folder was not specified";
                                return;
                            case ExportResult.UnsupportedFileType:
                                this.ExportError = "Specified type of file is not supported";
                                return;
                            case ExportResult.Error:
                                this.ExportError = "Error during export operation";
                                return;
                            case ExportResult.ErrorExportingToEmail:
                                this.ExportError = "Error while sending file by email";
                                return;
                            case ExportResult.NoSMTPServerSet:
                                this.ExportError = "SMTP server not set for current user";
                                return;
                            case ExportResult.Success:
                                this.IsExportSuccessful = true;
                                break;
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a failed move or folder creation, is shown through its
                // own message.
                this.IsExportSuccessful = false;
                this.ExportError = e.Message;
            }
        }

        private void OnCancelEdit()
        {
            // Imported mappings, marked by Id -1, are discarded. Any other mapping gets the
            // snapshot's values copied back field by field, so the same instance stays in Mappings
            // and stays selected.
            this.IsEditing = false;
            this.Selected.IsEditing = false;

            if (this.Selected.Id == -1)
            {
                this.Mappings.Remove(this.Selected);
            }
            else if (this.copyOfSelectedMapping != null)
            {
                this.Selected.ConfigName = this.copyOfSelectedMapping.ConfigName;
                this.Selected.FileNameTemplate = this.copyOfSelectedMapping.FileNameTemplate;
                this.Selected.IsDefault = this.copyOfSelectedMapping.IsDefault;
                this.Selected.IsShared = this.copyOfSelectedMapping.IsShared;
                this.Selected.IncludeSerial = this.copyOfSelectedMapping.IncludeSerial;
                this.Selected.FileType = this.copyOfSelectedMapping.FileType;
                this.Selected.ExportTo = this.copyOfSelectedMapping.ExportTo;
                this.Selected.SaveLocation = this.copyOfSelectedMapping.SaveLocation;
                // The column lists are replaced with the clones taken at the start of the edit, so
                // the edited column objects are dropped.
                this.Selected.ReadingColumns.Clear();
                foreach (var c in this.copyOfColumnsAv)
                {
                    this.Selected.ReadingColumns.Add(c);
                }

                this.Selected.MapColumns.Clear();
                foreach (var c in this.copyOfColumnsSl)
                {
                    this.Selected.MapColumns.Add(c);
                }

                this.Selected.IsDirty = false;
                this.copyOfSelectedMapping = null;
            }

            this.DeleteCommand.RaiseCanExecuteChanged();
            this.EditCommand.RaiseCanExecuteChanged();
        }

        /// <summary>Closes the dialog (CloseReadingExportDialog).</summary>
        public RelayCommand CloseCommand => new RelayCommand(() => Messenger.Default.Send(true, MessengerTokens.CloseReadingExportDialog));

        /// <summary>
        /// Runs only if some mapping is dirty. Answering No sets Cancel, which keeps the window
        /// open; answering Yes closes it and the unsaved changes are lost.
        /// </summary>
        private void OnClosing(CancelEventArgs i)
        {
            if (this.Mappings.Any(x => x.IsDirty))
            {
                var res = MessageBox.Show(
                    "There are unsaved changes in the editor." + Environment.NewLine
                    + "Do you wish to close the window without saving?",
                    "Close",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                i.Cancel = (res == MessageBoxResult.No);
            }
        }

        #endregion Event Commands
    }
}
