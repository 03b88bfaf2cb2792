/*
 * Holds one readings export mapping while it is edited: a name, a file name template, a
 * destination, a file type and two column lists. ReadingColumns holds the available columns and
 * MapColumns the chosen ones, and selected columns move between them. The model is built either
 * blank for a new mapping or from a stored ReadingsExportConfig whose Channels JSON lists the
 * mapped columns, and GetExportConfig turns it back into that form. Every editable setter and
 * every change to MapColumns marks the model dirty and makes the Save command re-evaluate
 * CanBeSaved. Folder picking, alias edits, save and cancel travel through the default Messenger
 * with the tokens in MessengerTokens.
 */
using Fluent;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class ReadingsExportModel : ModelBase
    {
        private string configName;
        private string fileNameTemplate;
        private string saveLocation;
        private bool isdefault;
        private bool isshared;
        private bool includeSerial;
        private bool isEditing;
        private RelayCommand _setFolder;
        private RelayCommand _save;
        private RelayCommand _cancel;
        private RelayCommand _moveTo;
        private RelayCommand _moveFrom;
        private ExportType filetype;
        private ExportLocation exportTo;

        /// <summary>
        /// Set by the editable setters and by MapColumns changes, and cleared after loading a
        /// stored config and by save or cancel. Save stays disabled while it is false.
        /// </summary>
        public bool IsDirty { get; set; }

        public int Id { get; set; }

        public Guid? User { get; set; }

        public string ConfigName
        {
            get
            {
                return configName;
            }
            set
            {
                Set(() => ConfigName, ref configName, value);
                IsDirty = true;
                // Reading Save creates the command on first use, so calling this from a setter
                // that runs in a constructor is enough to build it.
                Save.RaiseCanExecuteChanged();
            }
        }

        public string FileNameTemplate
        {
            get
            {
                return fileNameTemplate;
            }
            set
            {
                Set(() => FileNameTemplate, ref fileNameTemplate, value);
                IsDirty = true;
                Save.RaiseCanExecuteChanged();
            }
        }

        public string SaveLocation
        {
            get
            {
                return saveLocation;
            }
            set
            {
                Set(() => SaveLocation, ref saveLocation, value);
                IsDirty = true;
                Save.RaiseCanExecuteChanged();
            }
        }

        public bool IsDefault
        {
            get
            {
                return isdefault;
            }
            set
            {
                Set(() => IsDefault, ref isdefault, value);
                IsDirty = true;
                Save.RaiseCanExecuteChanged();
            }
        }

        public bool IsShared
        {
            get
            {
                return isshared;
            }
            set
            {
                Set(() => IsShared, ref isshared, value);
                IsDirty = true;
                Save.RaiseCanExecuteChanged();
            }
        }

        public bool IncludeSerial
        {
            get
            {
                return includeSerial;
            }
            set
            {
                Set(() => IncludeSerial, ref includeSerial, value);
                IsDirty = true;
                Save.RaiseCanExecuteChanged();
            }
        }

        public bool IsEditing
        {
            get
            {
                return isEditing;
            }
            set
            {
                Set(ref isEditing, value);
                // IsNotEditing is derived from isEditing, so the explicit RaisePropertyChanged
                // below is what tells bindings it changed.
                IsNotEditing = !value;
                Save.RaiseCanExecuteChanged();
                RaisePropertyChanged("IsNotEditing");
            }
        }

        public bool IsNotEditing { get { return !isEditing; } set { } }

        public bool CanBeSaved
        {
            get
            {
                // The SaveLocation error is cleared on every check, so the FTP case never shows
                // one. The Email and Disk validators can re-add it only when all earlier
                // conditions hold, because && stops at the first false. Every case needs at least
                // one mapped column and a non-blank name and template; Email also needs valid
                // addresses in SaveLocation, and Disk, the default, needs a valid path.
                RemoveError(nameof(SaveLocation));
                switch (ExportTo)
                {
                    case ExportLocation.FTP:
                        return (MapColumns.Any() && !string.IsNullOrWhiteSpace(ConfigName) && !string.IsNullOrWhiteSpace(FileNameTemplate));
                    case ExportLocation.Email:
                        return (MapColumns.Any() && !string.IsNullOrWhiteSpace(ConfigName) && !string.IsNullOrWhiteSpace(FileNameTemplate) && ValidateEmails(nameof(SaveLocation), SaveLocation, true));
                    case ExportLocation.Disk:
                    default:
                        return (MapColumns.Any() && !string.IsNullOrWhiteSpace(ConfigName) && !string.IsNullOrWhiteSpace(FileNameTemplate) && ValidatePath(nameof(SaveLocation), SaveLocation));
                }
            }
        }

        public RelayCommand SetFolder
        {
            get
            {
                // Sends this model's Id with ExportFolderSearch; the chosen path comes back
                // through OnSearchComplete.
                return _setFolder
                    ?? (_setFolder = new RelayCommand(() =>
                    {
                        OnSearchFolder();
                    }));
            }
        }

        public RelayCommand Save
        {
            get
            {
                // Created once, on first read; it can run only when CanSaveMappings returns true.
                return _save
                    ?? (_save = new RelayCommand(() =>
                    {
                        OnSaveMappings();
                    },
                    () =>
                    {
                        return CanSaveMappings();
                    }));
            }
        }

        public RelayCommand Cancel
        {
            get
            {
                return _cancel
                    ?? (_cancel = new RelayCommand(() =>
                    {
                        OnCancel();
                    }));
            }
        }

        public RelayCommand MoveTo
        {
            get
            {
                return _moveTo
                    ?? (_moveTo = new RelayCommand(() =>
                    {
                        OnMoveTo();
                    }));
            }
        }

        public RelayCommand MoveFrom
        {
            get
            {
                return _moveFrom
                    ?? (_moveFrom = new RelayCommand(() =>
                    {
                        OnMoveFrom();
                    }));
            }
        }

        public ExportType FileType
        {
            get
            {
                return filetype;
            }
            set
            {
                Set(() => FileType, ref filetype, value);
                IsDirty = true;
                Save.RaiseCanExecuteChanged();
            }
        }

        public ExportLocation ExportTo
        {
            get
            {
                return exportTo;
            }
            set
            {
                // SaveLocation is reset before the new value is stored, on every assignment and
                // even for the same destination, so any typed path is lost. FTP starts at "/" and
                // the others at an empty string.
                switch (value)
                {
                    case ExportLocation.FTP:
                        SaveLocation = "/";
                        break;
                    default:
                        SaveLocation = "";
                        break;
                }
                Set(() => ExportTo, ref exportTo, value);
                IsDirty = true;
                Save.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<ExportColumnModel> ReadingColumns { get; set; }

        public ObservableCollection<ExportColumnModel> MapColumns { get; set; }

        public ReadingsExportModel()
        {
            // This constructor loads no columns and leaves Id at 0; it subscribes to the same
            // messages as the other constructors.
            SaveLocation = "";
            ReadingColumns = new ObservableCollection<ExportColumnModel>();
            MapColumns = new ObservableCollection<ExportColumnModel>();
            // Each add or remove in the mapped list marks the model dirty and requeries Save.
            MapColumns.CollectionChanged += Changed;
            // Every instance receives every folder result; OnSearchComplete keeps only the ones
            // whose Id matches its own.
            Messenger.Default.Register<(int Id, string Path)>(this, MessengerTokens.ExportFolderSearchComplete, (i) => OnSearchComplete(i));
            Messenger.Default.Register<string>(this, MessengerTokens.ColumnAliasModified, (i) => onColumnAliasModified());
        }

        public ReadingsExportModel(List<ExportColumn> columns)
        {
            // Id -1 marks a mapping not yet stored. The setters below leave IsDirty true, so the
            // new mapping can be saved without further edits once its template, location and
            // columns are valid.
            Id = -1;
            ConfigName = "New mapping";
            FileNameTemplate = "";
            IsShared = false;
            IsDefault = false;
            IncludeSerial = false;
            FileType = ExportType.CEDATrend;
            // Set before SaveLocation, because assigning ExportTo overwrites the location.
            ExportTo = ExportLocation.Disk;
            SaveLocation = "";
            ReadingColumns = new System.Collections.ObjectModel.ObservableCollection<ExportColumnModel>();
            MapColumns = new System.Collections.ObjectModel.ObservableCollection<ExportColumnModel>();
            MapColumns.CollectionChanged += Changed;
            Messenger.Default.Register<(int Id, string Path)>(this, MessengerTokens.ExportFolderSearchComplete, (i) => OnSearchComplete(i));
            Messenger.Default.Register<string>(this, MessengerTokens.ColumnAliasModified, (i) => onColumnAliasModified());
            FillReadingsCollection(columns);
        }

        private void FillReadingsCollection(List<ExportColumn> columns)
        {
            // Keeps the first column of each Name, so two columns both named "O2" but of different
            // Type give one entry.
            foreach (var c in columns
                .GroupBy(x => x.Name)
                .Select(x => x.First())
                .ToList())
            {
                ReadingColumns.Add(new ExportColumnModel(c, false));
            }
        }

        public ReadingsExportModel(ReadingsExportConfig exportConfig, List<ExportColumn> columns)
        {
            Id = exportConfig.Id;
            ConfigName = exportConfig.ConfigName;
            FileNameTemplate = exportConfig.FileNameTemplate;
            IsShared = exportConfig.Shared;
            IsDefault = exportConfig.Default;
            IncludeSerial = exportConfig.IncludeSerial;
            FileType = (ExportType)exportConfig.FileType;
            // ExportTo is assigned before SaveLocation so the stored location survives the reset
            // that ExportTo's setter performs.
            ExportTo = (ExportLocation)exportConfig.ExportTo;
            SaveLocation = exportConfig.SaveLocation;
            ReadingColumns = new System.Collections.ObjectModel.ObservableCollection<ExportColumnModel>();
            MapColumns = new System.Collections.ObjectModel.ObservableCollection<ExportColumnModel>();
            MapColumns.CollectionChanged += Changed;
            Messenger.Default.Register<(int Id, string Path)>(this, MessengerTokens.ExportFolderSearchComplete, (i) => OnSearchComplete(i));
            Messenger.Default.Register<string>(this, MessengerTokens.ColumnAliasModified, (i) => onColumnAliasModified());
            User = exportConfig.User;
            FillReadingsCollection(columns);
            // Null properties in the JSON are skipped; a JSON null gives no list and leaves
            // MapColumns empty.
            var ec = JsonConvert.DeserializeObject<List<ExportColumn>>(exportConfig.Channels, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            if (ec != null)
            {
                foreach (var column in ec)
                {
                    MapColumns.Add(new ExportColumnModel(column, false));
                    // Removes the matching available column so it is not listed on both sides. The
                    // match needs both Type and Name, so a mapped column whose Type differs from
                    // the kept duplicate leaves that entry available.
                    var col = ReadingColumns.FirstOrDefault(c => c.Column.Type == column.Type && c.Column.Name == column.Name);
                    if (col != null) ReadingColumns.Remove(col);
                }
            }
            // The setters and the MapColumns additions above all set IsDirty, so it is cleared
            // last and the loaded config shows as unchanged.
            IsDirty = false;
        }

        public ReadingsExportConfig GetExportConfig()
        {
            var r = new ReadingsExportConfig
            {
                Id = Id,
                ConfigName = ConfigName,
                FileNameTemplate = FileNameTemplate,
                SaveLocation = SaveLocation,
                Shared = IsShared,
                Default = IsDefault,
                IncludeSerial = IncludeSerial,
                FileType = (int)FileType,
                ExportTo = (int)ExportTo
            };
            var columns = new List<ExportColumn>();
            // Binary files keep only BinaryValue and DataItem columns; every other file type
            // stores all mapped columns in their list order.
            if (FileType == ExportType.BinaryFile)
            {
                columns = MapColumns.Select(mc => mc.Column).Where(x => x.Type == ExportColumnType.BinaryValue || x.Type == ExportColumnType.DataItem).ToList();
            }
            else
            {
                columns = MapColumns.Select(mc => mc.Column).ToList();
            }
            // The column order in this JSON is the order restored into MapColumns when the config
            // is loaded again.
            r.Channels = JsonConvert.SerializeObject(columns, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return r;
        }

        public override string ToString()
        {
            return ConfigName;
        }

        private void Changed(object sender, NotifyCollectionChangedEventArgs args)
        {
            IsDirty = true;
            Save.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Replaces {T}, {C}, {I}, {F} and {L} in the template. Throws when readings is empty; {T},
        /// {C} and {I} come from the first reading. "HH" is the 24-hour clock, so 14:05:09 gives
        /// "140509".
        /// </summary>
        public string GetFilenameFromTemplate(List<ReadingModel> readings)
        {
            var sampleReading = readings.First();
            var t = FileNameTemplate;
            t = t.Replace("{T}", sampleReading.Reading.DownloadSession.TimeDownloadedUTC.ToString("yyyyMMddTHHmmss"));
            t = t.Replace("{C}", sampleReading.Reading.DownloadSession.ComputerName);
            t = t.Replace("{I}", sampleReading.Instrument);
            // Sorting runs only when the token is present. Readings are ordered by
            // Reading.TimeStamp but the text comes from Time, so {F} takes the earliest reading
            // and {L} the latest; for example, "{I}_{F}" becomes the instrument, then "_", then
            // the first reading's time.
            if (t.Contains("{F}")) { t = t.Replace("{F}", readings.OrderBy(x => x.Reading.TimeStamp).First().Time.ToString("yyyyMMddTHHmmss")); }
            if (t.Contains("{L}")) { t = t.Replace("{L}", readings.OrderByDescending(x => x.Reading.TimeStamp).First().Time.ToString("yyyyMMddTHHmmss")); }
            return t;
        }

        public void AddSelectedColumns()
        {
            // ToList takes a snapshot so the loop can remove from ReadingColumns while iterating;
            // moved columns keep Selected set.
            foreach (var r in ReadingColumns.Where(x => x.Selected).ToList())
            {
                MapColumns.Add(r);
                ReadingColumns.Remove(r);
            }
            // MapColumns.Add already set IsDirty through Changed; this line also sets it when
            // nothing was selected.
            IsDirty = true;
        }

        private void OnSearchFolder()
        {
            Messenger.Default.Send(Id, MessengerTokens.ExportFolderSearch);
        }

        private void onColumnAliasModified()
        {
            // The alias message reaches every instance. Only an instance being edited marks itself
            // dirty, but all of them requery Save.
            if (IsEditing) IsDirty = true;
            Save.RaiseCanExecuteChanged();
        }

        private void OnSearchComplete((int Id, string Path) i)
        {
            // Assigning SaveLocation marks the model dirty, so a chosen folder enables Save once
            // the rest is valid.
            if (i.Id == Id)
            {
                SaveLocation = i.Path;
                Save.RaiseCanExecuteChanged();
            }
        }

        public void OnMoveTo()
        {
            AddSelectedColumns();
            Save.RaiseCanExecuteChanged();
        }

        public void OnMoveFrom()
        {
            // There is no explicit IsDirty here: each Remove raises CollectionChanged, and Changed
            // marks the model dirty.
            foreach (var r in MapColumns.Where(x => x.Selected).ToList())
            {
                ReadingColumns.Add(r);
                MapColumns.Remove(r);
            }
            Save.RaiseCanExecuteChanged();
        }

        private void OnSaveMappings()
        {
            // The flags are reset before the message goes out. This method writes nothing itself;
            // it only notifies the listener of SaveReadingsExportMappingsEdit.
            IsDirty = false;
            IsEditing = false;
            Messenger.Default.Send("", MessengerTokens.SaveReadingsExportMappingsEdit);
        }

        private void OnCancel()
        {
            IsDirty = false;
            IsEditing = false;
            Messenger.Default.Send("", MessengerTokens.CancelReadingsExportMappingsEdit);
        }

        /// <summary>
        /// Save needs both a valid configuration and unsaved changes.
        /// </summary>
        private bool CanSaveMappings()
        {
            return CanBeSaved && IsDirty;
        }
    }

    /// <summary>
    /// Edits one export column: Alias is written through to the wrapped ExportColumn, and Selected
    /// marks the column for moving between the two lists.
    /// </summary>
    public class ExportColumnModel : ModelBase
    {
        private string alias;
        private bool selected;

        public ExportColumn Column { get; set; }

        public string ColumnName
        {
            get
            {
                return Column.ToString();
            }
        }

        public string Alias
        {
            get
            {
                return alias;
            }
            set
            {
                Set(() => Alias, ref alias, value);
                // Only a real change is written to Column.Alias and broadcast; the message reaches
                // every ReadingsExportModel, and each may mark itself dirty.
                if (value != Column.Alias)
                {
                    Messenger.Default.Send("", MessengerTokens.ColumnAliasModified);
                    Column.Alias = value;
                }
            }
        }

        public bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                Set(() => Selected, ref selected, value);
            }
        }

        /// <summary>
        /// Leaves Column null, so Column must be assigned before ColumnName or Alias is used.
        /// </summary>
        public ExportColumnModel()
        {

        }

        public ExportColumnModel(ExportColumn col, bool selected)
        {
            Column = col;
            // A null alias becomes "". Since that differs from null, the setter sends
            // ColumnAliasModified and sets Column.Alias to "".
            Alias = col.Alias ?? "";
            Selected = selected;
        }
    }
}
