using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Instrument = OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels.Instrument;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Services
{
    /// <summary>
    /// Finds instruments, keeps the connected ones and runs the jobs that talk to them (download,
    /// delete, alarm and route upload), one at a time, reporting each through the activity monitor.
    /// </summary>
    public class ConnectedInstrumentsService
    {
        private readonly GasAnalyserManagerService service;
        private readonly IInstrumentActivityStatus activity;
        private readonly ICurrentUser currentUser;
        private readonly Discovery discovery;
        private CancellationTokenSource cancellation;
        private Instrument focused;

        public ConnectedInstrumentsService(GasAnalyserManagerService service, IInstrumentActivityStatus activity, ICurrentUser currentUser, ILoggerFactory loggerFactory)
        {
            this.service = service;
            this.activity = activity;
            this.currentUser = currentUser;
            discovery = new Discovery(loggerFactory);
            discovery.Found += (s, i) => Report(i);
            discovery.Disconnected += (s, i) => Messenger.Default.Send(new InstrumentDisconnectedMessage(i));
            discovery.Searching += (s, searching) => Messenger.Default.Send(searching, MessengerTokens.SearchStatus);
            // The connected instrument in focus is the one the panel shows.
            Messenger.Default.Register<ConnectedInstrumentFocusChanged>(this, m => focused = m.Instrument ?? focused);
        }

        public ObservableCollection<Instrument> ConnectedInstruments { get; } = new ObservableCollection<Instrument>();

        public Instrument InstrumentSelectedForConnection { get; set; }

        public bool IsCommunicationsTaskRunning { get; private set; }

        public void BeginInstrumentSearch(DiscoveryType type) => discovery.BeginSearch(type);

        public void EndInstrumentSearch() => discovery.EndSearch();

        /// <summary>
        /// A found instrument: its record from the service (created there when the service has none)
        /// goes to the instruments list with the way to talk to it.
        /// </summary>
        public async Task Report(IInstrument instrument)
        {
            var info = instrument.Information;
            var record = await service.GetInstrumentAsync(info.SerialNumber);
            if (record == null)
            {
                record = new Data.Instrument { SerialNumber = info.SerialNumber, ModelName = info.ModelName, ModelCode = (short)info.ModelCode, FirmwareVersion = info.FirmwareVersion, TimeFirstConnected = DateTime.Now };
                record.Id = Math.Max(0, (await service.CreateInstrumentAsync(record)).Value);
            }
            Messenger.Default.Send(new InstrumentDiscoveredMessage(record, instrument));
        }

        public async Task<bool> Connect(Instrument instrument)
        {
            foreach (var comms in instrument.CommunicationChannels)
            {
                if (await comms.ConnectAsync())
                {
                    instrument.Communications = comms;
                    instrument.ConnectionState = InstrumentConnectionStates.Connected;
                    instrument.TimeLastConnected = DateTime.Now;
                    Application.Current.Dispatcher.Invoke(() => ConnectedInstruments.Add(instrument));
                    Messenger.Default.Send(new InstrumentConnectedMessage(comms));
                    return true;
                }
            }
            return false;
        }

        public void Disconnect(Instrument instrument)
        {
            instrument.Communications?.Disconnect();
            instrument.ConnectionState = InstrumentConnectionStates.Disconnected;
            ConnectedInstruments.Remove(instrument);
            Messenger.Default.Send(new InstrumentDisconnectedMessage(instrument.Communications));
        }

        public void CancelCurrentCommand() => cancellation?.Cancel();

        /// <summary>
        /// Runs one job on the connected instrument in focus (else the first connected) inside the
        /// activity monitor; the monitor shows how it ended, and the panels refresh the count the job changes.
        /// </summary>
        private async Task RunAsync(Window window, string title, Func<Instrument, IProgress<CommunicationProgress>, CancellationToken, Task> job, MessengerTokens? count = null)
        {
            var instrument = ConnectedInstruments.Contains(focused) ? focused : ConnectedInstruments.FirstOrDefault();
            if (instrument == null || IsCommunicationsTaskRunning) return;
            IsCommunicationsTaskRunning = true;
            cancellation = new CancellationTokenSource();
            activity.Begin(window, title, instrument.SerialNumber, 1);
            var result = ActivityResults.Success;
            try
            {
                var run = job(instrument, new Progress<CommunicationProgress>(p => activity.Update(1, p.Message, p.Percentage)), cancellation.Token);
                await run;
                // The instrument jobs that answer with a count give -1 when the instrument refused.
                if (run is Task<int> counted && counted.Result < 0)
                {
                    activity.AddReport(new ReportMessage(ActivityResults.Failure, title + ": the instrument refused"));
                    result = ActivityResults.Failure;
                }
            }
            catch (OperationCanceledException)
            {
                result = ActivityResults.Cancelled;
            }
            catch (Exception ex)
            {
                activity.AddReport(new ReportMessage(ActivityResults.Failure, ex.Message));
                result = ActivityResults.Failure;
            }
            finally
            {
                IsCommunicationsTaskRunning = false;
            }
            activity.End(result);
            if (count != null) Messenger.Default.Send(string.Empty, count.Value);
        }

        /// <summary>
        /// Reads the instrument's readings and stores them in the service as one download session.
        /// </summary>
        public Task DownloadReadingsAsync(Window window, bool resetMeasured)
        {
            return RunAsync(window, "Download readings", async (instrument, progress, token) =>
            {
                var set = await instrument.Communications.GetReadingsAsync(progress, token, resetMeasured);
                var session = new ReadingDownloadActivity
                {
                    TimeDownloadedUTC = DateTime.UtcNow,
                    ComputerName = currentUser.ComputerName,
                    UserId = currentUser.User?.UserId ?? Guid.Empty,
                    UserName = currentUser.LoginName,
                    InstrumentSerialNumber = instrument.SerialNumber,
                    InstrumentId = instrument.Data.Id,
                };
                var created = await service.CreateDownloadSessionAsync(session);
                if (created.Value <= 0) throw new InvalidOperationException(created.Message);
                foreach (var reading in set.Readings)
                {
                    // A reading read from the instrument carries an empty session of its own; it belongs to this one.
                    reading.DownloadSession = session;
                    var saved = await service.CreateReadingAsync(created.Value, reading);
                    if (saved.Value <= 0) throw new InvalidOperationException(saved.Message);
                }
                activity.AddReport(new ReportMessage(ActivityResults.Info, set.Readings.Count + " readings downloaded"));
            }, MessengerTokens.UpdateReadingsCount);
        }

        public Task DeleteReadings(Window window)
        {
            return RunAsync(window, "Delete readings", (instrument, progress, token) => instrument.Communications.DeleteReadings(progress, token), MessengerTokens.UpdateReadingsCount);
        }

        public Task DeleteSamplepoints(Window window)
        {
            return RunAsync(window, "Delete IDs", (instrument, progress, token) => instrument.Communications.DeleteSamplePoints(progress, token), MessengerTokens.UpdateSamplePointCount);
        }

        public Task UploadAlarms(Window window, List<AlarmTargetSetting> alarms, bool showWarning)
        {
            return RunAsync(window, "Upload alarms", (instrument, progress, token) => instrument.Communications.WriteGenericAlarmsAsync(alarms, progress, token));
        }

        public Task UploadRoutesAsync(Window window, List<SamplingRouteModel> routes, bool showWarning)
        {
            return RunAsync(window, "Upload routes", (instrument, progress, token) => instrument.Communications.WriteRoutesAsync(routes.Select(r => r.Route).ToList(), progress, token));
        }

        /// <summary>
        /// Writes the technicians of the editor to the instrument.
        /// </summary>
        public Task UploadTechniciansAsync(Window window, TechnicianList technicians)
        {
            return RunAsync(window, "Upload technicians", (instrument, progress, token) => instrument.Communications.WriteTechniciansAsync(technicians.Select(t => t.Value).ToList(), progress, token));
        }

        /// <summary>
        /// Keeps the alarms with the instrument's record in the service and, once saved there, with
        /// the connected instrument, whose next panel lists them.
        /// </summary>
        public async Task<RequestResult> UpdateInstrumentAlarms(string serialNumber, List<AlarmTargetSetting> alarms)
        {
            var saved = await service.UpdateInstrumentAlarmsAsync(serialNumber, alarms);
            var instrument = ConnectedInstruments.FirstOrDefault(i => i.SerialNumber == serialNumber);
            // A copy, as the service keeps it: the panel's rows go on editing the settings they hold.
            if (saved.Value >= 0 && instrument != null) instrument.Alarms = JsonConvert.DeserializeObject<List<AlarmTargetSetting>>(JsonConvert.SerializeObject(alarms));
            return saved;
        }

        /// <summary>
        /// The channels of the service that the instrument has, which alarms can be set on.
        /// </summary>
        public async Task<ChannelCollection> GetInstrumentAllarmableChannels(List<int> channelIds)
        {
            var channels = new ChannelCollection();
            channels.AddRange((await service.GetChannelsAsync() ?? new ChannelCollection()).Where(c => channelIds.Contains(c.Id)));
            return channels;
        }

        /// <summary>
        /// Records the modules now fitted (unless the instrument reports no module changes) and
        /// gives the instrument's module history from the service.
        /// </summary>
        public async Task<InstrumentModulesHistory> UpdateandGetInstrumentModulesHistory(string serialNumber, ModulesList modules, ModuleTransactionOption option)
        {
            if (option != ModuleTransactionOption.NoChanges)
            {
                var fitted = new InstrumentModulesHistory();
                fitted.AddRange(modules.Select(m => new InstrumentModuleRecord { InstrumentSerial = serialNumber, Position = m.Position, ModuleSerial = m.SerialNumber, CurrentlyFitted = true, TimeFitted = m.TimeFitted ?? DateTime.Now }));
                await service.UpdateInstrumentModulesHistoryAsync(serialNumber, fitted);
            }
            return await service.GetInstrumentModulesHistoryAsync(serialNumber) ?? new InstrumentModulesHistory();
        }

        /// <summary>
        /// Disconnects the instruments and deletes their records from the service.
        /// </summary>
        public async Task DeleteAllInstruments()
        {
            foreach (var instrument in ConnectedInstruments.ToList()) Disconnect(instrument);
            await service.DeleteAllInstrumentsAsync();
        }
    }
}
