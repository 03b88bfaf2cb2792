/*
 * Drives a reading search screen: the user picks filters and a date range, and the search command
 * fetches readings on a pool thread through GasAnalyserManagerService, then hands them to the UI
 * thread to rebuild ReadingList and CurrentSet. Most other work goes through Messenger.Default:
 * the constructor registers handlers for group lists, sample point edits, unit changes,
 * permissions, tagging and file names, and commands send requests whose replies come back to those
 * handlers. While the distance column is shown, a cancellable background loop computes each
 * reading's GPS distance error against sample point coordinates held in a locked cache. Command
 * availability depends on IsFetching, the filter selection, CanExport and the loaded readings, so
 * changes to these are followed by RaiseCanExecuteChanged.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// The constructor puts one AllFilter into Filter; its first entry is the select-all entry
    /// whose Filters collection carries the top-level filters, and the search, the reading wrappers
    /// and the delete handler all reach the filters through Filter.First().
    /// </summary>
    public class ReadingSearchVM : ViewModelBase
    {
        /// <summary>
        /// Shown while no reading is selected; UpdateMetaData puts this text back when
        /// CurrentReading becomes null.
        /// </summary>
        private string readingIdentifier = Resources.ReadingAdditionalinformation;
        private string appversion;
        private bool isFetching;
        private const int FlowDeviceDataType = -1;
        private readonly ICurrentUser currentUser;
        /// <summary>
        /// Changed only by UoMFormatChanged messages and passed to each ReadingModel when results
        /// are built, so a change applies to the next result set, not to readings already listed.
        /// </summary>
        private UnitsOfMeasurement UoMFormat;

        public IErrorHandler Handler { get; set; }

        public bool LSGAMMode { get; set; }

        public bool IsFetching
        {
            get => this.isFetching;
            set => Set(ref this.isFetching, value);
        }

        public string MPExportFileName
        {
            get => this.mpexportFileName;
            set
            {
                string displayName;
                // A value longer than 50 characters is shown by its file name only, e.g. a
                // 70-character path ending in "run.txt" displays as "run.txt"; shorter values are
                // shown unchanged.
                if (value.Length > 50)
                {
                    displayName = System.IO.Path.GetFileName(value) ?? "";
                }
                else
                {
                    displayName = value;
                }
                Set(ref this.mpexportFileName, displayName);
                // The Uri is built only from a non-empty value, so clearing the name with ""
                // leaves the previous MPExportFileNameUri in place.
                if (!string.IsNullOrEmpty(value))
                {
                    this.MPExportFileNameUri = new Uri(value ?? "");
                }
            }
        }

        private string mpexportFileName;
        private Uri mpexportFileNameUri;

        public Uri MPExportFileNameUri
        {
            get => this.mpexportFileNameUri;
            set => Set(ref this.mpexportFileNameUri, value);
        }

        private bool mpExportComplete;

        /// <summary>
        /// True after OnMPFileSaveComplete has written a file; each search, export, tag or
        /// MonitorPro export request sets it back to false.
        /// </summary>
        public bool MPExportComplete
        {
            get => this.mpExportComplete;
            set => Set(ref this.mpExportComplete, value);
        }

        private bool exportSerial;

        /// <summary>
        /// Passed to the MonitorPro converter when the file is written.
        /// </summary>
        public bool ExportSerial
        {
            get => this.exportSerial;
            set => Set(ref this.exportSerial, value);
        }

        /// <summary>
        /// Sample point records keyed by sample point id, filled by FindSamplePointAsync and
        /// replaced by SamplePointUpdatedMessage; each access takes a lock on the dictionary
        /// because the distance loop reads and writes it from pool threads.
        /// </summary>
        private Dictionary<int, SamplePointCacheRecord> samplePointCache = new Dictionary<int, SamplePointCacheRecord>();

        private RelayCommand findReadings;
        /// <summary>
        /// Created once on first access; it can run only while no fetch is in progress and some
        /// filter is selected.
        /// </summary>
        public RelayCommand FindReadings
        {
            get
            {
                return this.findReadings ??
                    (this.findReadings = new RelayCommand(
                        OnFindReadings,
                        CanEnableSearchButton));
            }
        }

        /// <summary>
        /// Handles SelectReadingFilter messages after a filter changes. The select-all entry ends
        /// up selected only when every top-level filter is selected and all entries of each one's
        /// SLFList are selected; with no top-level filters at all, All returns true, so select-all
        /// becomes selected.
        /// </summary>
        private void OnSelectReadingFilter()
        {
            FindReadings.RaiseCanExecuteChanged();

            if (this.Filter != null)
            {
                var firstFilt = this.Filter.First();
                if (firstFilt != null)
                {
                    // Listeners on AllFilterLocalUpdate receive false before the select-all flag
                    // changes and true after it, so the order of these three steps matters to
                    // them.
                    Messenger.Default.Send(false, MessengerTokens.AllFilterLocalUpdate);
                    firstFilt.IsSelected = firstFilt.Filters.All(t => t.IsSelected && t.SLFList.All(s => s.IsSelected == true));
                    Messenger.Default.Send(true, MessengerTokens.AllFilterLocalUpdate);
                }
            }

            // The options command and the distance column depend on the same filter selection, so
            // they are refreshed together with the search command.
            ReadingOptionsCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(this.CanReadingDistance));
        }

        /// <summary>
        /// Disabled during a fetch so a second search cannot start before the first one's
        /// continuation resets IsFetching.
        /// </summary>
        private bool CanEnableSearchButton()
        {
            if (!IsFetching && IsAnyFilterSelected())
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Opening the options dialog needs only a filter selection; a running fetch does not block
        /// it.
        /// </summary>
        private bool CanReadingOptions()
        {
            if (IsAnyFilterSelected())
            {
                return true;
            }
            else
            {
                return false;
            }
        }
               
        /// <summary>
        /// Has no setter, so the view learns of a change only through the RaisePropertyChanged call
        /// in OnSelectReadingFilter.
        /// </summary>
        public bool CanReadingDistance
        {
            get
            {
                return IsAnyFilterSelected();
            }
           
        }


        /// <summary>
        /// Returns true when any AllFilter entry is selected; otherwise it falls back to the
        /// top-level filters of the first entry. When none is selected, Filter[0] is read, so
        /// Filter must hold at least one entry; a null Filter or a null Filters collection gives
        /// false.
        /// </summary>
        private bool IsAnyFilterSelected()
        {
            if (this.Filter != null)
            {
                // Check if any select all filter is selected
                // This also list any TopLevelFilters which are selected.
                if (!this.Filter.Any(f => f != null && f.IsSelected == true))
                {
                    // Check if any TLG filters are selected
                    // Exclude the first, (Select All) filter
                    // Return selected TopLevelFilters that is not the "Select All" TopLevelFilter
                    if (this.Filter[0].Filters != null)
                    {
                        return this.Filter[0].Filters.Any(f => f != null && f.IsSelected == true);
                    }
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        private RelayCommand<Window> exportReadings;
        /// <summary>
        /// The command is enabled only when CanExport is set and ReadingList holds at least one
        /// reading.
        /// </summary>
        public RelayCommand<Window> ExportReadings
        {
            get
            {
                return this.exportReadings ??
                  (this.exportReadings = new RelayCommand<Window>(
                     (w) =>
                     {
                         OnExportReadings(w);
                     },
                     (w) => CanExportReadings()));
            }
        }

        private RelayCommand<Window> tagReadings;
        public RelayCommand<Window> TagReadingsCommand
        {
            get
            {
                return this.tagReadings ??
                  (this.tagReadings = new RelayCommand<Window>(
                     (i) =>
                     {
                         OnTagReadings();
                     },
                     (i) => CanTagReadings()));
            }
        }

        private RelayCommand mpExport;

        /// <summary>
        /// Asks for a MonitorPro file name (MPFileSave); the readings found are written to it when
        /// the name comes back (MPFileSaveComplete).
        /// </summary>
        public RelayCommand MPExportCommand => this.mpExport ?? (this.mpExport = new RelayCommand(
            () => { this.MPExportComplete = false; Messenger.Default.Send("", MessengerTokens.MPFileSave); },
            () => CanTagReadings()));

        /// <summary>
        /// Shared by the tag and MonitorPro export commands: both need a loaded result set with at
        /// least one reading and no fetch in progress.
        /// </summary>
        private bool CanTagReadings()
        {
            return this.CurrentSet != null
                && this.CurrentSet.Readings != null
                && this.CurrentSet.Readings.Count > 0
                && !this.isFetching;
        }

        private DateTime fromDate;
        public DateTime FromDate
        {
            get
            {
                return this.fromDate;
            }
             
            set
            {
                Set(() => FromDate, ref this.fromDate, value);
            }
        }

        private DateTime toDate;
        public DateTime ToDate
        {
            get
            {
                return this.toDate;
            }
            set
            {
                // A date before FromDate shows a warning and is rejected, so toDate keeps its
                // previous value and no change notification is raised.
                if (value < FromDate)
                {
                    System.Windows.MessageBox.Show(Properties.Resources.ReadingSearchWarningMessageText, Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                    Set(() => this.ToDate, ref this.toDate, value);
            }
        }


        /// <summary>
        /// The last result set passed to OnReadingsQueryComplete; tagging and MonitorPro export use
        /// its Readings, while ReadingList holds the matching ReadingModel wrappers.
        /// </summary>
        public ReadingSet CurrentSet { get; set; }

        private List<ReadingProperty> readingProperties;
        public List<ReadingProperty> ReadingPropertyList
        {
            get
            {
                return this.readingProperties;
            }
            set
            {
                Set(() => ReadingPropertyList, ref this.readingProperties, value);
            }
        }

        private List<AllFilter> filter;
        public List<AllFilter> Filter
        {
            get
            {
                return this.filter;
            }
            set
            {
                Set(ref this.filter, value);
            }
        }
   
        private List<LSGAMExportInstrumentData> instruments;

        public List<LSGAMExportInstrumentData> Instruments
        {
            get
            {
                return this.instruments;
            }
            set
            {
                Set(() => this.Instruments, ref this.instruments, value);
            }
        }

        private LSGAMExportInstrumentData selectedins;

        /// <summary>
        /// When not null, searches are limited to this instrument's id and the export dialog
        /// receives it; otherwise searches cover all instruments and the dialog gets instrument
        /// data built from the app version alone.
        /// </summary>
        public LSGAMExportInstrumentData SelectedIns
        {
            get
            {
                return this.selectedins;
            }

            set
            {
                Set(() => this.SelectedIns, ref this.selectedins, value);
            }
        }

        public ObservableCollectionWithRangeAdd<ReadingModel> ReadingList { get; set; }

        private ReadingModel currentReading;
        public ReadingModel CurrentReading
        {
            get
            {
                return this.currentReading;
            }
            set
            {
                // Setting a reading refreshes the identifier and download details shown for it
                // through UpdateMetaData.
                Set(ref this.currentReading, value); 
                UpdateMetaData();
            }
        }

        private bool canExport;
        public bool CanExport
        {
            get
            {
                return this.canExport;
            }
            set
            {
                Set(ref this.canExport, value);
                // Re-evaluates the export command so its button follows the permission at once.
                this.ExportReadings.RaiseCanExecuteChanged();
            }
        }

        public string ReadingIdentifier
        {
            get
            {
                return this.readingIdentifier;
            }
            set
            {
                Set(ref this.readingIdentifier, value);
            }
        }

        private GasAnalyserManagerService service;

        private string recordMessage;

        public string RecordMessage
        {
            get => this.recordMessage;
            set => Set(ref this.recordMessage, value);
        }
        private DateTime? timeOfDownload;

        public DateTime? TimeOfDownload
        {
            get => this.timeOfDownload;
            set
            {
                // Raises the change notification even when the value is unchanged, unlike the
                // Set-based properties.
                this.timeOfDownload = value;
                RaisePropertyChanged(nameof(this.TimeOfDownload));
            }
        }

        private string downloadUser;

        public string DownloadUser
        {
            get => this.downloadUser;
            set => Set(ref this.downloadUser, value);
        }

        private string downloadDeviceName;

        public string DownloadDeviceName
        {
            get => this.downloadDeviceName;
            set => Set(ref this.downloadDeviceName, value);
        }
        private ApplicationConfig config;
        /// <summary>
        /// Mirrors IsSPDistanceShowing; OnReadingsQueryComplete checks it to start the distance
        /// loop for a new result set.
        /// </summary>
        private bool isDistancesVisible;
        /// <summary>
        /// Replaced with a new source each time a running calculation is cancelled, so the token
        /// taken by the next calculation is not already cancelled.
        /// </summary>
        private CancellationTokenSource cancelTaskSource = new CancellationTokenSource();
        private Task readingFetchTask;
        /// <summary>
        /// Checked in ShowDistancesChanged so a second distance loop is not started from there
        /// while one is still running.
        /// </summary>
        private Task calculateDistancesTask;

        public ReadingSearchVM(
            GasAnalyserManagerService gamService,
            ICurrentUser user,
            Settings settings,
            SoftwareUpdater softwareUpdater)
        {
            this.service = gamService;
            // FromDate is set before ToDate so the ToDate check compares against the new start;
            // the default range covers the seven days up to now.
            this.FromDate = DateTime.Now.Subtract (new TimeSpan(7, 0, 0, 0));
            this.ToDate = DateTime.Now;
            this.ReadingList = new ObservableCollectionWithRangeAdd<ReadingModel>();

            this.Filter = new List<AllFilter>();

            this.Filter.Add(new AllFilter());
            this.LSGAMMode = settings.LSGAMMode;
            this.currentUser = user;
            this.appversion = softwareUpdater.CurrentVersion;

            // Messenger handlers run on the thread that sends the message, which is why the result
            // and UI work below switch to the dispatcher themselves where needed.
            Messenger.Default.Register<NewSitesAndGroupListAvailable>(
            this,
            (i) =>
            {
                OnTLGModelListLoaded(i);
            });

            Messenger.Default.Register<ReadingSet>(
            this,
            MessengerTokens.ReadingsQueryComplete,
            (i) =>
            {
                OnReadingsQueryComplete(i);
            });

            Messenger.Default.Register<ReadingsExportConfigCollection>(
            this,
            MessengerTokens.GetReadingsExportMappingsComplete,
            (i) =>
            {
                OnGetReadingsExportMappings(i);
            });

            Messenger.Default.Register<SamplePointUpdatedMessage>(
            this,
            (sp) =>
            {
                UpdateSamplePoint(sp);
            });

            Messenger.Default.Register<TopLevelGroupModel>(
            this,
            MessengerTokens.DeleteTopLevelFilter,
            (i) =>
            {
                // Removes a deleted top-level group from the select-all entry's filters.
                var allTLG = Filter.First();
                allTLG.Filters.RemoveTopLevelFilter(i);
            });

            Messenger.Default.Register<UnitsOfMeasurement>(
            this,
            MessengerTokens.UoMFormatChanged,
            (i) =>
            {
                this.UoMFormat = i;
            });

            // The handler is an async lambda, so the messenger call returns at the first await and
            // the database work continues afterwards.
            Messenger.Default.Register<(long, ReadingSPSelection)>(
                this,
                MessengerTokens.UpdateReadingSPDB,
                async (i) =>
                {
                    await OnUpdateReadingSPDB(i);
                });


            Messenger.Default.Register<RequestResult>(
            this,
             MessengerTokens.SaveTagActivityComplete,
            (i) =>
            {
                // A finished tag save reruns the search so the list shows the saved tags.
                OnTagReadingsComplete();
            });

            Messenger.Default.Register<(Guid, List<UserPermission>)>(
            this,
            MessengerTokens.UpdatePermissions,
            (i) =>
            {
                OnUpdatePermissions(i.Item2);
            });

            // Reply to the MPFileSave request sent by MPExportCommand.
            Messenger.Default.Register<string>(this, MessengerTokens.MPFileSaveComplete, OnMPFileSaveComplete);

            Messenger.Default.Register<string>(
            this,
            MessengerTokens.SelectReadingFilter,
            (i) =>
            {
                 OnSelectReadingFilter();
            });
        }

        private void OnUpdatePermissions(List<UserPermission> i)
        {
            // CanExport becomes true only when the list contains EditID.
            if (i.Contains(UserPermission.EditID))
            {
                this.CanExport = true;
            }
            else
            {
                this.CanExport = false;
            }

            this.ExportReadings.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Rebuilds Instruments from the instruments that have download sessions, tagging each with
        /// the app version, and selects the first one. A null result leaves an empty list and
        /// SelectedIns unchanged. The new list is assigned before it is filled, and items added to
        /// a List raise no notification of their own.
        /// </summary>
        private async Task LoadInstrumentFilters()
        {
            this.Instruments = new List<LSGAMExportInstrumentData>();

            // Get a list of all the instruments
            var instrumentList = (await this.service.GetInstrumentsForDLSessions());

            if (instrumentList != null)
            {
                foreach (var ins in instrumentList)
                {
                    this.Instruments.Add(new LSGAMExportInstrumentData(ins.Id, ins.ModelName, ins.SerialNumber, ins.FirmwareVersion, this.appversion));
                }

                this.SelectedIns = this.Instruments.FirstOrDefault();
            }
        }

        /// <summary>
        /// Item1 is the reading id and Item2 the chosen sample point. A new sample point is created
        /// first and the reading is then linked to the returned id; an existing one is linked
        /// directly. Any service message is sent on UpdateReadingSPError and stops the sequence, so
        /// the dialog is closed only after the link succeeds.
        /// </summary>
        private async Task OnUpdateReadingSPDB((long, ReadingSPSelection) i)
        {
            if (i.Item2.isNew)
            {
                try
                {
                    // sanitise sample point before saving
                    int fdt = 4;
                    // Looks for the property with PropertyTypeId 4; when it is present with a null
                    // Value it gets -1 and its data type id is set to 4 as well. A sample point
                    // without that property is saved as it is.
                    var fdtProp = i.Item2.SP.PropertyList?.FirstOrDefault(p => p != null && p.PropertyTypeId == fdt);
                    if (fdtProp != null && fdtProp.Value == null)
                    {
                        // if flow device type is null we need it to be -1 for data integrity
                        fdtProp.Value = -1;
                        fdtProp.PropertyDataTypeId = fdt;
                    }
                }
                finally
                {
                    // save new sample point
                    var spRes = await this.service.CreateSamplePointAsync(i.Item2.SP);
                    // The save sits in a finally block, so it runs even if the property adjustment
                    // throws. A non-empty Message means failure; otherwise Value is the new sample
                    // point id.
                    if (!string.IsNullOrWhiteSpace(spRes.Message))
                    {
                        Messenger.Default.Send(spRes.Message,
                            MessengerTokens.UpdateReadingSPError);
                    }
                    else
                    {
                        // update new sample point with returned id
                        var sp = i.Item2.SP;
                        // The id is stored on the object before AddSPForReading is sent, so
                        // receivers get the saved sample point with its id.
                        sp.Id = spRes.Value;
                        Messenger.Default.Send<SamplePoint>(sp,
                            MessengerTokens.AddSPForReading);

                        var rdgSPRes = await this.service.UpdateReadingIDAsync(i.Item1, spRes.Value);
                        if (!string.IsNullOrWhiteSpace(rdgSPRes.Message))
                        {
                            Messenger.Default.Send(rdgSPRes.Message,
                                MessengerTokens.UpdateReadingSPError);
                        }
                        else
                        {
                            // Receivers get the reading id, the label shown for the sample point
                            // and its id, e.g. (1205, label, 37) after sample point 37 was created
                            // for reading 1205.
                            Messenger.Default.Send((reading: i.Item1, sp: i.Item2.SPLabel, spId: spRes.Value),
                                MessengerTokens.UpdateReadingSP);

                            Messenger.Default.Send<bool>(true, MessengerTokens.CloseUpdateReadingSPDialog);
                        }
                    }
                }
            }
            else
            {
                var res = await this.service.UpdateReadingIDAsync(i.Item1, i.Item2.SP.Id);
                if (!string.IsNullOrWhiteSpace(res.Message))
                {
                    Messenger.Default.Send(res.Message,
                        MessengerTokens.UpdateReadingSPError);
                    return;
                }
                Messenger.Default.Send((reading: i.Item1, sp: i.Item2.SPLabel, spId: i.Item2.SP.Id),
                    MessengerTokens.UpdateReadingSP);

                Messenger.Default.Send<bool>(true, MessengerTokens.CloseUpdateReadingSPDialog);
            }
         
        }

        /// <summary>
        /// Handles edits made elsewhere to a sample point: its cache entry is replaced and distance
        /// errors are recomputed for listed readings that use it. Missing coordinates are passed as
        /// 0 through GetValueOrDefault, unlike the distance loop, which passes them as null. The
        /// loop runs on the sending thread and reads config, which is assigned when
        /// GetAppConfigAsync completes.
        /// </summary>
        private void UpdateSamplePoint(SamplePointUpdatedMessage spm)
        {
            SamplePointCacheRecord cache = new SamplePointCacheRecord(spm.samplePoint);
            lock (this.samplePointCache)
            {
                this.samplePointCache[spm.samplePoint.Id] = cache;
            }
            IEnumerable<ReadingModel> readings = this.ReadingList.Where(r => r.Reading.SamplePointId == spm.samplePoint.Id);
            foreach (ReadingModel readingModel in readings)
            {
                readingModel.CalculateDistanceError(
                    this.config.GoodGPSDistanceMetres,
                    this.config.OKGPSDistanceMetres,
                    cache.Latitude.GetValueOrDefault(),
                    cache.Longitude.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Adds the received group list to the select-all entry, starts loading the app config and,
        /// in LSGAM mode, loads the instrument list. The config load is not awaited; its
        /// continuation assigns config whenever GetAppConfigAsync completes.
        /// </summary>
        private void OnTLGModelListLoaded(NewSitesAndGroupListAvailable i)
        {
            this.Filter.First().Add(i.Sender as TopLevelGroupModelList);

            //  Load Config.
            this.service.GetAppConfigAsync().ContinueWith((c) =>
                {
                    this.config = c.Result;
                });

            if (this.LSGAMMode)
                TaskUtilities.FireAndForgetSafeAsync(LoadInstrumentFilters(), this.Handler);
        }

        /// <summary>
        /// Clears the previous MonitorPro export state and disables the search, tag and MonitorPro
        /// commands while the query runs on a pool thread. The two branches differ only in the
        /// instrument id passed, SelectedIns.Id or null.
        /// </summary>
        private void OnFindReadings()
        {
            this.MPExportComplete = false;
            this.MPExportFileName = "";
            this.IsFetching = true;
            this.FindReadings.RaiseCanExecuteChanged();
            this.TagReadingsCommand.RaiseCanExecuteChanged();
            this.MPExportCommand.RaiseCanExecuteChanged();

            if (this.SelectedIns != null)
            {
                this.readingFetchTask = Task.Run(
                    async () => {
                        var filter = new List<int>();
                        var us = await this.service.GetUserSettingsAsync();
                        if (us != null)
                        {
                            // Only the first user settings record is read. A
                            // SelectedReadingChannels value "3,7" becomes [3, 7]; an empty or
                            // whitespace value leaves the channel list empty. An empty settings
                            // collection or a non-numeric entry throws and faults the task.
                            var tmp = us.First();
                            if (!string.IsNullOrWhiteSpace(tmp.SelectedReadingChannels))
                            {
                                // Set the filter to the persisted values
                                var selectedChannels = tmp.SelectedReadingChannels.Split(',');
                                filter = selectedChannels.Select(x => int.Parse(x)).ToList();
                            }
                        }
                        // ToDate is widened by one day before it is sent, e.g. 10 March 14:00 goes
                        // out as 11 March 14:00, while FromDate is sent unchanged.
                        ReadingSet set = await this.service.GetReadingsAsync(
                            null,
                            null,
                            this.FromDate,
                            this.ToDate.AddDays(1),
                            this.SelectedIns.Id,
                            this.Filter.First().Filters.GetSelectedItems(),
                            filter);
                        // Called straight from the pool thread; the method switches to the UI
                        // thread itself.
                        OnReadingsQueryComplete(set);
                    }).ContinueWith((a) =>
                    {
                        // The continuation runs whether the fetch succeeded or faulted: a fault is
                        // reported through RecordException, and the commands are re-enabled on the
                        // UI thread in either case.
                        if (a.IsFaulted)
                        {
                            Messenger.Default.Send<Exception>(a.Exception.GetBaseException(), MessengerTokens.RecordException);
                        }
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            this.IsFetching = false;
                            this.FindReadings.RaiseCanExecuteChanged();
                            this.TagReadingsCommand.RaiseCanExecuteChanged();
                            this.MPExportCommand.RaiseCanExecuteChanged();
                        });
                    });
            }
            else
            {
                // Same fetch as above with no instrument restriction.
                this.readingFetchTask = Task.Run(
                     async () => {
                         var filter = new List<int>();
                         var us = await this.service.GetUserSettingsAsync();
                         if (us != null)
                         {
                             var tmp = us.First();
                             if (!string.IsNullOrWhiteSpace(tmp.SelectedReadingChannels))
                             {
                                 // Set the filter to the persisted values
                                 var selectedChannels = tmp.SelectedReadingChannels.Split(',');
                                 filter = selectedChannels.Select(x => int.Parse(x)).ToList();
                             }
                         }
                         ReadingSet set = await this.service.GetReadingsAsync(
                             null,
                             null,
                             this.FromDate,
                             this.ToDate.AddDays(1),
                             null,
                             this.Filter.First().Filters.GetSelectedItems(),
                             filter);
                         OnReadingsQueryComplete(set);
                    }).ContinueWith((a) =>
                     {
                         if (a.IsFaulted)
                         {
                             Messenger.Default.Send<Exception>(a.Exception.GetBaseException(), MessengerTokens.RecordException);
                         }
                         Application.Current.Dispatcher.Invoke(() =>
                         {
                             this.IsFetching = false;
                             this.FindReadings.RaiseCanExecuteChanged();
                             this.TagReadingsCommand.RaiseCanExecuteChanged();
                             this.MPExportCommand.RaiseCanExecuteChanged();
                         });
                     });
            }
        }

        /// <summary>
        /// Reply to the GetReadingsExportMappings request. The dialog receives the user id, a copy
        /// of ReadingList taken now, the property list, the mappings and instrument data: the
        /// selected instrument, or one built from the app version when none is selected.
        /// </summary>
        private void OnGetReadingsExportMappings(ReadingsExportConfigCollection i)
        {
            if (this.SelectedIns != null)
            {
                Messenger.Default.Send((currentUser.User.UserId, this.ReadingList.ToList(), this.ReadingPropertyList, i, this.SelectedIns),
                MessengerTokens.OpenReadingsExportDialog);
            }
            else
            {
                Messenger.Default.Send((currentUser.User.UserId, this.ReadingList.ToList(), this.ReadingPropertyList, i, new LSGAMExportInstrumentData(this.appversion)),
                MessengerTokens.OpenReadingsExportDialog);
            }
        }

        /// <summary>
        /// Export runs in two message steps: this sends the request for mappings, and the reply
        /// opens the dialog in OnGetReadingsExportMappings. The parent window is not used.
        /// </summary>
        private void OnExportReadings(Window parent)
        {
            this.MPExportComplete = false;
            this.MPExportFileName = "";
            Messenger.Default.Send("", MessengerTokens.GetReadingsExportMappings);
        }

        private void OnTagReadings()
        {
            this.MPExportComplete = false;
            this.MPExportFileName = "";
            // Hands the whole current result set to the tag flow; SaveTagActivityComplete later
            // triggers a new search.
            Messenger.Default.Send(this.CurrentSet, MessengerTokens.StartTagReadings);
        }

        /// <summary>
        /// Writes the readings found to the MonitorPro file chosen.
        /// </summary>
        public void OnMPFileSaveComplete(string fileName)
        {
            // Any existing file at that path is overwritten. MPExportFileName and MPExportComplete
            // are set only after the write, so if writing throws they keep their earlier values.
            System.IO.File.WriteAllText(fileName, ImportDataReader.MonitorProConverter.ExportToMonitorProString(this.ExportSerial, this.CurrentSet.Readings));
            this.MPExportFileName = fileName;
            this.MPExportComplete = true;
        }

        private void OnTagReadingsComplete()
        {
            // Reruns the search with the current filters and dates, so any change to them since
            // the last search also applies.
            OnFindReadings();
        }

        private bool CanExportReadings()
        {
            return this.CanExport && this.ReadingList.Any();
        }

        /// <summary>
        /// Runs its work on the UI thread through Dispatcher.Invoke, as it is called both from the
        /// fetch task and from ReadingsQueryComplete messages. A null set or null Readings returns
        /// early and keeps the previous results. Otherwise each reading is wrapped with the NOID
        /// filter of the select-all entry and the current units, the list is replaced by one Clear
        /// and AddRange, and the distance loop starts if the column is shown.
        /// </summary>
        private void OnReadingsQueryComplete(ReadingSet set)
        {
            Application.Current.Dispatcher.Invoke(() => {
                if (set == null || set.Readings == null)
                {
                    return;
                }

                List<ReadingModel> modelList = new List<ReadingModel>();
                foreach(Reading r in set.Readings)
                {
                    modelList.Add(new ReadingModel(
                        r,
                        null,
                        this.Filter.First().Filters.NOIDFilter,
                        this.UoMFormat));
                }

                this.ReadingList.Clear();
                this.ReadingList.AddRange(modelList);
                this.ReadingPropertyList = set.PropertyList;
                this.CurrentSet = set;

                this.ExportReadings.RaiseCanExecuteChanged();
                this.TagReadingsCommand.RaiseCanExecuteChanged();
                this.MPExportCommand.RaiseCanExecuteChanged();


                if (this.isDistancesVisible)
                {
                    // This start does not check for a running loop as ShowDistancesChanged does;
                    // an earlier loop keeps working on its own copy of the old list until it ends
                    // or is cancelled.
                    this.calculateDistancesTask = this.StartCalculateDistances(this.cancelTaskSource.Token);
                }
            });
        }

        /// <summary>
        /// With no reading selected the identifier and download fields are reset; otherwise the
        /// identifier is formatted from the reading's label and time joined by " - ", and the
        /// download fields come from the reading's download session.
        /// </summary>
        private void UpdateMetaData()
        {
            if(this.currentReading == null)
            {
                ReadingIdentifier = Resources.ReadingAdditionalinformation;

                TimeOfDownload = null;
                DownloadUser = string.Empty;
                DownloadDeviceName = string.Empty;

                return;
            }

            ReadingIdentifier = String.Format(
                Resources.SpecifiedReadingAdditionalinformation,
                $"{currentReading.SPLabel} - {currentReading.Time}");

            ReadingDownloadActivity da = currentReading.Reading.DownloadSession;
            TimeOfDownload = da.TimeDownloadedUTC;
            DownloadUser = da.UserName;
            DownloadDeviceName = da.ComputerName;
        }

        private bool isSPDistanceShowing;
        public bool IsSPDistanceShowing
        {
            get { return this.isSPDistanceShowing; }
            set
            {
                // Also records the state in isDistancesVisible so later searches know whether to
                // start the distance loop.
                Set(ref this.isSPDistanceShowing, value);
                this.isDistancesVisible = value;
                this.ShowDistancesChanged();
            }
        }

        

        /// <summary>
        /// Showing starts a loop only when none is running, so repeated toggles do not start two at
        /// once; hiding cancels a running loop.
        /// </summary>
        private void ShowDistancesChanged()
        {
            if (this.IsSPDistanceShowing)
            {
                if (this.calculateDistancesTask == null || this.calculateDistancesTask.IsCompleted)
                {
                    this.calculateDistancesTask = this.StartCalculateDistances(this.cancelTaskSource.Token);
                }
            }
            else
            {
                if (this.calculateDistancesTask != null && !this.calculateDistancesTask.IsCompleted)
                {
                    // Cancellation only sets the token; the loop stops before the next reading.
                    // A fresh source is created and the cancelled task dropped, so turning the
                    // column on again starts a new calculation at once.
                    this.cancelTaskSource.Cancel();
                    this.cancelTaskSource = new CancellationTokenSource();
                    this.calculateDistancesTask = null;
                }
            }
        }

        private RelayCommand _readingsoptionsCommand;
        public RelayCommand ReadingOptionsCommand
        {
            get
            {
                return _readingsoptionsCommand ?? (_readingsoptionsCommand = new RelayCommand(
                    () =>
                    {
                        OnReadingOptionsCommand();
                    },
                    () => CanReadingOptions()));
            }
        }

        private void OnReadingOptionsCommand()
        {
            Messenger.Default.Send("READINGS", MessengerTokens.OpenOptionsDialog);
        }

        /// <summary>
        /// Returns the running task. Cancellation is checked once per reading, so a lookup already
        /// in progress finishes first. Readings whose sample point lookup fails are skipped, and
        /// coordinates missing from a record are passed on as null.
        /// </summary>
        private Task StartCalculateDistances(CancellationToken cancellationToken)
        {
            List<ReadingModel> readings = this.ReadingList.ToList();
            Task calculateDistancesTask = Task.Run(async () =>
            {
                // Enumerates a copy of ReadingList taken when the calculation starts, so a new
                // query replacing the list does not disturb it.
                foreach (ReadingModel reading in readings)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    SamplePointCacheRecord spCacheRecord = await this.FindSamplePointAsync(reading.Reading.SamplePointId);
                    if (spCacheRecord != null)
                    {
                        reading.CalculateDistanceError(
                            this.config.GoodGPSDistanceMetres,
                            this.config.OKGPSDistanceMetres,
                            spCacheRecord.Latitude,
                            spCacheRecord.Longitude);
                    }
                }
            });
            return calculateDistancesTask;
        }

        /// <summary>
        /// The cache is checked under the lock, but the service call runs outside it because await
        /// is not allowed inside a lock; two lookups for the same id can both fetch, and the later
        /// record replaces the earlier. A failed fetch is reported through RecordException and
        /// returns null, caching nothing, so the next lookup tries again.
        /// </summary>
        private async Task<SamplePointCacheRecord> FindSamplePointAsync(int samplePointId)
        {
            lock (this.samplePointCache)
            {
                if (this.samplePointCache.ContainsKey(samplePointId))
                {
                    return this.samplePointCache[samplePointId];
                }
            }

            try
            {
                SamplePointCacheRecord cache = new SamplePointCacheRecord(await this.service.GetSamplePointAsync(samplePointId));
                lock (this.samplePointCache)
                {
                    this.samplePointCache[samplePointId] = cache;
                }
                return cache;
            }
            catch (Exception e)
            {
                Messenger.Default.Send(e, MessengerTokens.RecordException);
                return null;
            }
        }
        /// <summary>
        /// Holds a sample point with its coordinates read once from its property list, unboxed as
        /// double and narrowed to float. When a property or the list itself is missing, the null
        /// reference is caught and that coordinate, and any read after it, stays null, e.g. a point
        /// with a latitude but no longitude keeps Latitude set and Longitude null.
        /// </summary>
        private class SamplePointCacheRecord
        {
            public SamplePoint samplePoint;
            public float? Latitude { get; set; }
            public float? Longitude { get; set; }

            public SamplePointCacheRecord(SamplePoint sp)
            {
                this.samplePoint = sp;
                try
                {
                    this.Latitude = (float)(double)sp.PropertyList.Find(p => p.PropertyTypeId == PropertyTypeIds.Latitude).Value;
                    this.Longitude = (float)(double)sp.PropertyList.Find(p => p.PropertyTypeId == PropertyTypeIds.Longitude).Value;
                }
                catch (NullReferenceException) { }
            }
        }
    }
}
