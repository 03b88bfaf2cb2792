/*
 * Samples readings from the selected connected instruments at a fixed interval for a set duration.
 * It plots each selected channel or reading type as a time series, keeps a table of rows with the
 * newest first, and can record the run as a database session and export the table to CSV.
 * InstrumentFilterList follows the connected-instruments service: a wrapper is added for each
 * instrument already connected and for each one added later, and is removed by serial number when
 * the instrument leaves. Starting a log clears the table, rebuilds the chart and its series
 * lookup, takes a first sample, then starts a one-shot duration timer and an interval timer. Each
 * sample reads every selected instrument in turn under one timestamp, feeds the chart and table,
 * and sends the values to the session when one is open. CSV export is a messenger round trip: a
 * search request goes out, and the chosen path comes back to be written.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.Collections.Specialized;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

using System.Threading.Tasks;
using System.Net;

using System.IO;
using System.Windows.Threading;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// Holds the logging wrappers shown in the view; an instrument is listed only once its info has
    /// been fetched.
    /// </summary>
    public class InstrumentFilterList : ObservableCollection<LoggingInstrumentViewModel>
    {
        /// <summary>
        /// Adds the wrapper only after GetInstrumentInfo completes, so instruments join the list in
        /// the order their info calls finish, not the order they connected; srt goes straight to
        /// the wrapper, and the view model passes its ShowReadingTypes setting.
        /// </summary>
        public async Task AddInstrument(Instrument ins, bool srt)
        {
            var newci = new LoggingInstrumentViewModel(ins, srt);
            await newci.GetInstrumentInfo();
            Add(newci);
            
        }
    }

    public partial class InstrumentDataLoggingViewModel : ViewModelBase
    {
        /// <summary>
        /// Its ConnectedInstruments collection drives the Instruments list through
        /// ConnectedInstruments_CollectionChanged.
        /// </summary>
        private ConnectedInstrumentsService connectedInstrumentsService;
        /// <summary>
        /// Read once from settings. When true, SetUpChart makes one series per selected reading
        /// type; otherwise it makes one per selected channel. The same flag goes to every wrapper.
        /// </summary>
        private bool ShowReadingTypes;

        /// <summary>
        /// Receives failures from the fire-and-forget tasks started here; its value is taken at the
        /// moment each task starts.
        /// </summary>
        public IErrorHandler Handler { get; set; }
        ////All Instruments connected
        public InstrumentFilterList Instruments { get; set; } = new InstrumentFilterList();

        #region Members
        //// Control Commands
        private bool _uiEnabled = true;
        /// <summary>
        /// Goes false when logging starts and back to true when it stops, whether by the button or
        /// by the duration timer.
        /// </summary>
        public bool UIEnabled
        {
            get
            {
                return _uiEnabled;
            }
            set
            {
                Set(() => UIEnabled, ref _uiEnabled, value);
            }
        }

        private RelayCommand _logData;
        /// <summary>
        /// A single toggle: it starts a run when none is active and stops the current run
        /// otherwise.
        /// </summary>
        public RelayCommand LogData
        {
            get
            {
                if (_logData == null)
                {
                    _logData = new RelayCommand(() => OnLogData());
                }
                return _logData;

            }
        }


        private RelayCommand _saveCsv;
        /// <summary>
        /// Starts the CSV export round trip; it does nothing until the table and the column list
        /// both have entries.
        /// </summary>
        public RelayCommand SaveCsv
        {
            get
            {
                if (_saveCsv == null)
                {
                    _saveCsv = new RelayCommand(() => OnSaveDataToCsv());
                }

                return _saveCsv;

            }
        }
        /// <summary>
        /// Opens and ends sessions, supplies the default user id and receives each sample's values.
        /// </summary>
        private GasAnalyserManagerService gamservice;

        private bool _logActive;
        /// <summary>
        /// True from a successful start until a stop; the interval handler checks it, so a tick
        /// that arrives after a stop takes no sample.
        /// </summary>
        public bool LogActive
        {
            get
            {
                return _logActive;
            }

            set
            {
                Set(() => LogActive, ref _logActive, value);
            }
        }

        /// <summary>
        /// One-shot timer that ends the run once the chosen duration has passed.
        /// </summary>
        private System.Timers.Timer LogDurationTimer;
        /// <summary>
        /// Fires once per interval; its handler restarts it after starting each sample.
        /// </summary>
        private System.Timers.Timer LogIntervalTimer;

        /// <summary>
        /// Set by StartLogSessionDB. Its Id ends the session and tags each sent sample, and samples
        /// are sent only while that Id is above zero.
        /// </summary>
        private ReadingLoggingSession CurrentSession;
        /// <summary>
        /// Host name resolved once in the constructor and stored as ComputerName on each session.
        /// </summary>
        private string computer;

        private string _logBtnTitle;
        public string LogBtnTitle
        {
            get
            {
                return _logBtnTitle;
            }

            set
            {
                Set(() => LogBtnTitle, ref _logBtnTitle, value);
            }
        }

        private int _durationHour;
        /// <summary>
        /// DurationHour, DurationMin and DurationSec form one TimeSpan; the constructor default of
        /// 10 minutes gives 600000 ms.
        /// </summary>
        public int DurationHour
        {
            get => _durationHour;
            set => Set(() => DurationHour, ref _durationHour, value);
        }

        private int _durationMin;
        public int DurationMin
        {
            get => _durationMin;
            set => Set(() => DurationMin, ref _durationMin, value);
        }

        private int _durationSec;
        public int DurationSec
        {
            get => _durationSec;
            set => Set(() => DurationSec, ref _durationSec, value);
        }

        private int _intervalMin;
        /// <summary>
        /// IntervalMin and IntervalSec form the sampling period; the default of 10 seconds gives a
        /// 10000 ms timer.
        /// </summary>
        public int IntervalMin
        {
            get => _intervalMin;
            set => Set(() => IntervalMin, ref _intervalMin, value);
        }

        private int _intervalSec;
        public int IntervalSec
        {
            get => _intervalSec;
            set => Set(() => IntervalSec, ref _intervalSec, value);
        }

        private string _sessionName;
        /// <summary>
        /// Must not be blank when SaveToDB is set; otherwise starting shows a message and logging
        /// stays off.
        /// </summary>
        public string SessionName
        {
            get => _sessionName;
            set => Set(() => SessionName, ref _sessionName, value);
        }

        private bool _saveToDB;
        /// <summary>
        /// When true at start, a session is opened and each sample is sent to it; both stop paths
        /// read it again to decide whether to end the session.
        /// </summary>
        public bool SaveToDB
        {
            get => _saveToDB;
            set => Set(() => SaveToDB, ref _saveToDB, value);
        }

        /// <summary>
        /// Axis1 is always added to the chart; Axis2 is added only when at least one series is
        /// assigned to it.
        /// </summary>
        public ChartAxisModel Axis1 { get; set; }
        public ChartAxisModel Axis2 { get; set; }

        private object _currentTreeItem;
        public object CurrentTreeItem
        {
            get
            {
                return _currentTreeItem;
            }
            set
            {
                Set(() => CurrentTreeItem, ref _currentTreeItem, value);
            }
        }

        private List<string> dataLogColumns;
        /// <summary>
        /// Series titles in creation order, set by SetUpChart and passed to ExportToCsv as the CSV
        /// columns.
        /// </summary>
        public List<string> DataLogColumns
        {
            get
            {
                return dataLogColumns;
            }

            set
            {
                Set(() => DataLogColumns, ref dataLogColumns, value);
            }
        }

        /// <summary>
        /// Rows are inserted at index 0, so the newest sample comes first.
        /// </summary>
        public LoggingDataTable LogDataTable { get; set; }

        ////System to collect results to be able to display DateTime in a Chart
        private Dictionary<string, LineSeries> LineCollections;
        private DateTime initialdate;
        public DateTime InitialDateTime
        {
            get
            {
                return initialdate;
            }
            set
            {
                Set(() => InitialDateTime, ref initialdate, value);
            }
        }

        private PlotModel _chartCollection;
        /// <summary>
        /// Replaced by a fresh PlotModel each time a run starts.
        /// </summary>
        public PlotModel ChartCollection
        {
            get
            {
                return _chartCollection;
            }
            set
            {
                Set(() => ChartCollection, ref _chartCollection, value);
            }
        }

        private string exportFileName;
        /// <summary>
        /// Paths longer than 50 characters are cut to the file name alone for display, while
        /// ExportFileNameUri always gets the full value. For example, a 60-character path ending in
        /// log.csv shows as log.csv. The value must not be null, since its Length is read first.
        /// </summary>
        public string ExportFileName
        {
            get => exportFileName;
            set
            {
                string fileNameExtract = null;
                if (value.Length > 50)
                {
                    fileNameExtract = Path.GetFileName(value) ?? "";
                }
                else
                {
                    fileNameExtract = value;
                }

                Set(ref exportFileName, fileNameExtract);
                if (!String.IsNullOrEmpty(value))
                {
                    // new Uri needs an absolute path or URI and throws UriFormatException for a
                    // relative one. An empty value skips this and leaves the previous Uri in
                    // place.
                    ExportFileNameUri = new Uri(value ?? "");
                }
            }
        }
        private Uri exportFileNameUri;
        
        public Uri ExportFileNameUri
        {
            get => exportFileNameUri;
            set => Set(ref exportFileNameUri, value);
        }

        private bool isExportSuccessful;
        /// <summary>
        /// Reset to false when an export starts and set to true only after the file is written, so
        /// a write that throws leaves it false.
        /// </summary>
        public bool IsExportSuccessful
        {
            get => isExportSuccessful;
            set
            {
                Set(ref isExportSuccessful, value);
            }
        }
        #endregion

        public InstrumentDataLoggingViewModel(ConnectedInstrumentsService connectedInstrumentsService, GasAnalyserManagerService service, Settings settings)
        {

            // These defaults give a 10-minute run sampled every 10 seconds.
            IntervalSec = 10;
            DurationMin = 10;
            UIEnabled = true;
            LogDataTable = new LoggingDataTable();
            Axis1 = new ChartAxisModel(false);
            Axis2 = new ChartAxisModel(true);
            // Placeholder until SetUpChart builds the chart for a run.
            ChartCollection = new OxyPlot.PlotModel();

            this.connectedInstrumentsService = connectedInstrumentsService;
            ShowReadingTypes = settings.ShowReadingTypes;
            computer = Dns.GetHostEntry("LocalHost").HostName;
            gamservice = service;

            // Keeps Instruments in step with later additions and removals in the connected list.
            connectedInstrumentsService.ConnectedInstruments.CollectionChanged += ConnectedInstruments_CollectionChanged;
            // The Data Logging tab is built when first shown: the instruments connected before then are listed too.
            foreach (var ins in connectedInstrumentsService.ConnectedInstruments) Instruments.AddInstrument(ins, ShowReadingTypes).FireAndForgetSafeAsync(Handler);

            // A DisconnectFromInstrument message sent with the token "CONNECTED_INSTRUMENTS" stops
            // a running log.
            Messenger.Default.Register< DisconnectFromInstrument>(this, "CONNECTED_INSTRUMENTS", (DisconnectFromInstrument dc) => { DisconnectFromSelected(); });
            // Reply to the export search: the message carries the chosen file path, which
            // ExportLogToCsv writes.
            Messenger.Default.Register<string>(this, MessengerTokens.ExportLogToCSVSearchComplete, (file) => { ExportLogToCsv(file); });

            LogBtnTitle = "Start Logging";

        }

        #region Helpers
        /// <summary>
        /// Starts or Stops the injection and acquisition of data from the instrument
        /// </summary>
        /// <summary>
        /// Disconnecting the instruments stops a running log.
        /// </summary>
        private void DisconnectFromSelected()
        {
            if (LogActive) OnLogData();
        }

        /// <summary>
        /// Either stops the running log or validates the settings and starts a new one; the stop
        /// branch does the same work as LogDuration_Elapsed.
        /// </summary>
        private void OnLogData()
        {
            
            if (LogActive) ////Stop Logging 
            {
                LogDurationTimer.Stop();
                LogIntervalTimer.Stop();
                LogBtnTitle = "Start _Logging";
                LogActive = false;
                UIEnabled = true;

                //// If is set to DB stores to DB
                if (SaveToDB)
                {

                    // Ends the session with the current time; the call runs without being awaited,
                    // and failures go to Handler.
                    gamservice.EndSession(CurrentSession.Id, DateTime.Now).FireAndForgetSafeAsync(Handler);

                }
            }
            else  //// Start logging
            {

                // Cleared before validation, so a start that is refused below still leaves the
                // table empty.
                LogDataTable.Clear();

                // For example, 0 h 10 min 0 s gives 600000 ms, and 0 min 10 s gives 10000 ms.
                // TimeSpan carries overflowing parts, so 90 seconds counts as 1 min 30 s.
                var logDuration = (new TimeSpan(DurationHour, DurationMin, DurationSec)).TotalMilliseconds;
                var LogInterval = (new TimeSpan(0, IntervalMin, IntervalSec)).TotalMilliseconds;

                // A zero or negative total from either value, e.g. all fields at 0, shows a
                // message and leaves logging off.
                if (logDuration <= 0 || LogInterval <= 0)
                {
                    System.Windows.MessageBox.Show("Invalid value for duration or interval");
                    return;
                }

                var selected = Instruments.Any(x => x.IsSelectedForDataLog);
                if (!selected)
                {
                    System.Windows.MessageBox.Show("Please select at least one channel and reading type on a connected instrument before starting the data logging");
                    return;
                }

                // The chart and series lookup are rebuilt before the session-name check, so a
                // start refused there still replaces the chart.
                SetUpChart(logDuration);
                if (SaveToDB)
                {

                    if (string.IsNullOrWhiteSpace(SessionName))
                    {
                        System.Windows.MessageBox.Show("You must specify a session name, to save it on the database");
                        return;
                    }

                    // Interval in whole seconds for the session record; 10000 ms gives 10. The
                    // division is exact because the interval is built from whole minutes and
                    // seconds.
                    var intervalsec = (int)(LogInterval / 1000);
                    // Opens the session and takes the first sample once the session exists;
                    // OnLogData carries on without waiting for it.
                    StartLogSessionDB(intervalsec).FireAndForgetSafeAsync(Handler);
                }
                else
                {
                    // Takes the first sample at once with startlog true; later samples come from
                    // the interval timer with false.
                    LogfromInstruments(true).FireAndForgetSafeAsync(Handler);
                }

                LogActive = true;
                UIEnabled = false;
                LogBtnTitle = "Stop _Logging";

                // One-shot: it fires a single time when the duration is over.
                LogDurationTimer = new System.Timers.Timer(logDuration);
                LogDurationTimer.AutoReset = false;
                LogDurationTimer.Elapsed += LogDuration_Elapsed;
                LogIntervalTimer = new System.Timers.Timer(LogInterval);
                LogDurationTimer.AutoReset = false;
                LogIntervalTimer.Elapsed += LogInterval_Elapsed;

                // Both timers start together, so with the defaults, samples follow the first at
                // 10, 20, ... seconds and the run ends at 600 seconds.
                LogDurationTimer.Start();
                LogIntervalTimer.Start();
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread. This handler ends the run
        /// when the duration is reached and repeats the stop branch of OnLogData.
        /// </summary>
        private void LogDuration_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            LogDurationTimer.Stop();
            LogIntervalTimer.Stop();
            LogBtnTitle = "Start _Logging";
            UIEnabled = true;
            LogActive = false;

            //// If is set to DB stores to DB
            if (SaveToDB)
            {
                gamservice.EndSession(CurrentSession.Id, DateTime.Now).FireAndForgetSafeAsync(Handler);
            }
        }

        /// <summary>
        /// Stops the timer while the sample starts and restarts it only if logging is still on, so
        /// a tick after a stop neither samples nor rearms. Because the sample is not awaited, a
        /// slow read can overlap the next tick.
        /// </summary>
        private void LogInterval_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            LogIntervalTimer.Stop();
            if (LogActive)
            {
                LogfromInstruments(false).FireAndForgetSafeAsync(Handler);
                LogIntervalTimer.Start();
            }
        }

        /// <summary>
        /// Builds a time axis starting now, adds Axis1 and one line series per selected item, then
        /// adds Axis2 only if a series uses it. The same titles fill LineCollections and
        /// DataLogColumns in the same order.
        /// </summary>
        private void SetUpChart(double duration)
        {
            
            var columns = new List<string>();
            ChartCollection = new OxyPlot.PlotModel();
            var start = DateTimeAxis.ToDouble(DateTime.Now);
            var end = DateTimeAxis.ToDouble(DateTime.Now.AddMilliseconds(duration));
            
            
            ChartCollection.Axes.Add(new DateTimeAxis() { Key = "Time", Position = OxyPlot.Axes.AxisPosition.Bottom, Minimum = start, StringFormat = "hh:mm:ss" });
            ChartCollection.Axes.Add(Axis1.GetAxis());


            // Maps series titles to series. AddValuesToChart looks values up here by key, so each
            // instrument's value keys must match these titles.
            LineCollections = new Dictionary<string, LineSeries>();
            foreach (var ins in Instruments)
            {
                foreach (var chn in ins.Channels) 
                {

                    if (chn.IsSelected)
                    {
                        if (ShowReadingTypes)
                        {
                            foreach (var rt in chn.ReadingTypes)
                            {
                                if (rt.IsSelected)
                                {
                                    // The title joins the serial and the reading type name with "
                                    // - ", e.g. "SN1 - Reading A". Titles must be unique, because
                                    // Dictionary.Add throws ArgumentException on a repeated key.
                                    var ln = rt.Serial + " - " + rt.Name;
                                    var linecol = new LineSeries() { Title = ln, XAxisKey = "Time" };
                                    switch (rt.Axis)
                                    {
                                        case SelectedAxis.Axis1:
                                            linecol.YAxisKey = Axis1.Key;
                                            break;
                                        // Assigning any series to Axis2 turns Axis2 on so that it
                                        // is added after the loop; any other value falls back to
                                        // Axis1.
                                        case SelectedAxis.Axis2:
                                            Axis2.IsEnabled = true;
                                            linecol.YAxisKey = Axis2.Key;
                                            break;
                                        default:
                                            linecol.YAxisKey = Axis1.Key;
                                            break;
                                    }
                                    LineCollections.Add(ln, linecol);
                                    ChartCollection.Series.Add(linecol);
                                    columns.Add(ln);

                                }
                            }

                        }
                        else
                        {
                            // In channel mode, the title is the serial plus the channel name,
                            // under the same uniqueness rule.
                            var ln = chn.Serial + " - " + chn.Channel.Name;
                            var linecol = new LineSeries() { Title = ln, XAxisKey = "Time" };
                            switch (chn.Axis)
                            {
                                case SelectedAxis.Axis1:
                                    linecol.YAxisKey = Axis1.Key;
                                    break;
                                case SelectedAxis.Axis2:
                                    Axis2.IsEnabled = true;
                                    linecol.YAxisKey = Axis2.Key;
                                    break;
                                default:
                                    linecol.YAxisKey = Axis1.Key;
                                    break;
                            }
                            LineCollections.Add(ln, linecol);
                            ChartCollection.Series.Add(linecol);
                            columns.Add(ln);
                        
                        }

                    }
                }
            }
            
            // Added only after every series is built, since only then is it known whether any
            // series uses Axis2.
            if (Axis2.IsEnabled)
            {
                ChartCollection.Axes.Add(Axis2.GetAxis());
                
            }
            DataLogColumns = columns;
        }

        /// <summary>
        /// Collects the ids of the selected instruments and records the default user, this
        /// computer, the start time, the name and the interval in seconds. It asks the service to
        /// start the session, keeps the returned id when it is zero or more, and then takes the
        /// first sample.
        /// </summary>
        private async Task StartLogSessionDB(int interval)
        {
            List<int> instrumentsids = new List<int>();
            //// GetIDS
            foreach (var item in Instruments)
            {
                if (item.IsSelectedForDataLog) {
                    instrumentsids.Add(item.Instrument.Data.Id);
                }
            }
            Guid userid = await gamservice.GetDefaultUserIdAsync();
            CurrentSession = new ReadingLoggingSession()
            {
                UserId = userid,
                ComputerName = computer,
                InstrumentsIDs = instrumentsids,
                StartTime = DateTime.Now,
                SessionName = SessionName,
                Interval = interval,
            };
            var result = await gamservice.StartSession(CurrentSession);
            // A negative result leaves CurrentSession.Id unchanged; LogfromInstruments sends
            // samples only while Id is above zero.
            if (result.Value >= 0)
            {
                CurrentSession.Id = result.Value;
            }
            LogfromInstruments(true).FireAndForgetSafeAsync(Handler);
           
        }

        
        /// <summary>
        /// Reads each selected instrument in turn, awaiting each one, and stamps all their values
        /// with one PC time taken before the first read; startlog is passed on to every LogData
        /// call.
        /// </summary>
        private async Task LogfromInstruments(bool startlog = false)
        {
            //// Log PC Time Stamp
            var date = DateTime.Now;

            var Log = new DataLog()
            {
                TimeStamp = date,
                LoggingSession = CurrentSession,
                Values = new List<DataLogValue>()
            };

            var row = new LoggingDataTableRow(date);



            //// Get Values
            foreach (var ins in Instruments)
            {
                if (ins.IsSelectedForDataLog)
                {
                    // Item1 holds the values for the database log; Item2 maps series titles to
                    // numbers for the chart and the table row.
                    var values = await ins.LogData(startlog);

                    Log.Values.AddRange(values.Item1);

                    AddValuesToChart(ins.SerialNumber, values.Item2, Log.TimeStamp);
                    row.AddValues(values.Item2);
                }
            }

            // Sent once its Values are filled.
            if (SaveToDB && CurrentSession.Id > 0)
            {
                //// Send Session DataLog ->
                await gamservice.SendLogDataAsync(CurrentSession.Id, Log);
            }

            // The caller may be on a timer thread, so the row is inserted through the UI
            // dispatcher; inserting at index 0 keeps the newest row first.
            System.Windows.Application.Current.Dispatcher.Invoke(
                (Action)(() =>
                {
                    LogDataTable.Insert(0, row);
                })
                );
        }

        /// <summary>
        /// Keys with no matching series are skipped, and a null timestamp uses the current time.
        /// InvalidatePlot(true) redraws the chart after each point, telling OxyPlot that its data
        /// changed.
        /// </summary>
        private void AddValuesToChart(string serial, Dictionary<string, double> values, DateTime? timestamp)
        {

            foreach (var r in values.Keys)
            {
                if (LineCollections.ContainsKey(r))
                {
                    LineCollections[r].Points.Add(new DataPoint((DateTimeAxis.ToDouble(timestamp ?? DateTime.Now)), values[r]));
                    ChartCollection.InvalidatePlot(true);
                }
            }
        }

        //// Saves the data to a CSV File
        private void OnSaveDataToCsv()
        {
            // The table is checked first, so DataLogColumns, which is null until a run sets up the
            // chart, is not read while the table is empty.
            if (LogDataTable.Any() && DataLogColumns.Any())
            {
                IsExportSuccessful = false;
                ExportFileName = string.Empty;
                // Asks for a target file with an empty payload; the chosen path returns under
                // ExportLogToCSVSearchComplete and goes to ExportLogToCsv.
                Messenger.Default.Send("", MessengerTokens.ExportLogToCSVSearch);
            }
        }

        private void ConnectedInstruments_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Each new instrument gets a wrapper built asynchronously; it appears in
                // Instruments only after its info has been fetched.
                foreach (Instrument ins in e.NewItems)
                {
                    Instruments.AddInstrument(ins, ShowReadingTypes).FireAndForgetSafeAsync(Handler);
                    
                }
            }

            // Departed instruments are matched to wrappers by serial number.
            if (e.OldItems != null)
            {
                foreach (var ins in e.OldItems)
                {
                    var sn = ((Instrument)ins).SerialNumber;
                    foreach (var li in Instruments)
                    {
                        if (li.SerialNumber == sn)
                        {
                            Instruments.Remove(li);
                            // Returning right after Remove stops the enumeration of a collection
                            // that has just changed, which would otherwise throw
                            // InvalidOperationException. It also ends the handler, so only the
                            // first matching wrapper is removed per event.
                            return;
                        }
                    }

                }
            }
        }
        #endregion Helpers

        /// <summary>
        /// Builds the CSV text with columns in DataLogColumns order and shows the file name. It
        /// then writes the file, which File.WriteAllText replaces if it exists, and marks success
        /// only if the write did not throw.
        /// </summary>
        private void ExportLogToCsv(string file)
        {
            var csv = LogDataTable.ExportToCsv(DataLogColumns);
            ExportFileName = file;
            File.WriteAllText(file, csv);
            IsExportSuccessful = true;
        }
    }
}
