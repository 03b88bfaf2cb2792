/*
 * Searches for instruments over one kind of link at a time and keeps the instruments found in an
 * observable list. The constructor registers one or more protocol discoverers for each
 * DiscoveryType. BeginSearch starts a background task that runs the chosen type's discoverers
 * together and waits for them. Those discoverers receive this instance and FoundList. OnFound and
 * OnDisconnected keep the list and the Found and Disconnected events in step. EndSearch and
 * EndSearchAsync cancel the shared token source and wait for the search task.
 */
using Microsoft.Extensions.Logging;
using OBLAVIK.Instruments.Communications.G2000Protocol;
using OBLAVIK.Instruments.Communications.G5000RNDISProtocol;
using OBLAVIK.Instruments.Communications.IncaProtocol;
using OBLAVIK.Instruments.Communications.MelletorProtocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;


namespace OBLAVIK.Instruments.Communications
{
    public class Discovery : IDiscovery
    {
        /// <summary>
        /// Task of the current or last search. Its result is true when FoundList held at least one
        /// instrument at the end.
        /// </summary>
        private Task<bool> searchTask;
        /// <summary>
        /// Created again on each BeginSearch. Its token goes to the search task and to every
        /// discoverer that is started.
        /// </summary>
        private CancellationTokenSource controlledCancelTokenSource;

        public ObservableCollection<IInstrument> FoundList {
            get 
            {
                return foundList;
            }
            set 
            { 
                foundList = value; 
            } 
        }
      
        public event EventHandler<IInstrument> Found;
        public event EventHandler<IInstrument> Disconnected;
        public event EventHandler<bool> Searching;
        /// <summary>
        /// Maps each DiscoveryType to the discoverers that BeginSearch runs for it. MelletorWIFI
        /// holds two entries, but BeginSearch skips the legacy one.
        /// </summary>
        private Dictionary<DiscoveryType, List<IProtocolDiscovery>> protocols = new Dictionary<DiscoveryType, List<IProtocolDiscovery>>();
        private readonly ILogger<Discovery> discoveryLogger;
        private ObservableCollection<IInstrument> foundList = new ObservableCollection<IInstrument>();

        public Discovery(ILoggerFactory loggerFactory)
        {
            discoveryLogger = loggerFactory.CreateLogger<Discovery>();
            protocols.Add(DiscoveryType.G2000, new List<IProtocolDiscovery>());
            protocols.Add(DiscoveryType.G5000, new List<IProtocolDiscovery>());
            protocols.Add(DiscoveryType.INCA, new List<IProtocolDiscovery>());
            protocols.Add(DiscoveryType.MelletorWIFI, new List<IProtocolDiscovery>());
            protocols.Add(DiscoveryType.MelletorBT, new List<IProtocolDiscovery>());
            protocols[DiscoveryType.G2000].Add(new G2000ProtocolDiscovery(loggerFactory));
            protocols[DiscoveryType.INCA].Add(new IncaProtocolDiscovery(loggerFactory));
            protocols[DiscoveryType.G5000].Add(new G5000ProtocolDiscovery(loggerFactory));
            protocols[DiscoveryType.MelletorWIFI].Add(new MelletorProtocolDiscovery(loggerFactory));
            protocols[DiscoveryType.MelletorWIFI].Add(new MelletorProtocolDiscoveryLegacy(loggerFactory));
            protocols[DiscoveryType.MelletorBT].Add(new MelletorProtocolBTDiscovery(loggerFactory));
            
        }

        /// <summary>
        /// Adds the instrument to FoundList before raising Found, so handlers already see it in the
        /// list.
        /// </summary>
        internal void OnFound(IInstrument instrument)
        {
            FoundList.Add(instrument);
            Found?.Invoke(this, instrument);
        }
        /// <summary>
        /// Removes the instrument from FoundList, then raises Disconnected.
        /// </summary>
        internal void OnDisconnected(IInstrument instrument)
        {
            FoundList.Remove(instrument);
            Disconnected?.Invoke(this, instrument);
        }
        internal void OnSearching(bool state)
        {
            Searching?.Invoke(this, state);
        }
        /// <summary>
        /// Cancels the running search, then waits for the search task on a pool thread. If the
        /// caller's token is already cancelled it does not wait. If that token is cancelled during
        /// the wait, Wait throws OperationCanceledException.
        /// </summary>
        public Task EndSearchAsync(CancellationToken token)
        {
            return Task.Run(() =>
            {
                controlledCancelTokenSource.Cancel();
                if (token.IsCancellationRequested == false)
                {
                    searchTask.Wait(token);
                }
            });
        }
        /// <summary>
        /// Does nothing while the previous search task is in the Running state. Otherwise it raises
        /// Searching(true), empties FoundList and starts a new search with a fresh token source.
        /// </summary>
        public void BeginSearch(DiscoveryType type = DiscoveryType.MelletorWIFI)
        {
            if (searchTask == null || searchTask.Status != TaskStatus.Running)
            {
                this.OnSearching(true);
                FoundList.Clear();

                controlledCancelTokenSource = new CancellationTokenSource();
                searchTask = Task.Run(() =>
                {
                    try
                    {
                        var tasklist = new List<Task<int>>();
                        List<IProtocolDiscovery> communicationsProtocols = protocols[type];
                        foreach (var com in communicationsProtocols)
                        {

                            // The legacy Melletor discoverer is registered for MelletorWIFI but
                            // never started here.
                            if (!(com is MelletorProtocolDiscoveryLegacy))
                            {
                                var task = com.DiscoverAsync(this, FoundList, controlledCancelTokenSource.Token);
                                tasklist.Add(task);
                            }
                        }
                        
                        var tasks = tasklist.ToArray();
                        // Gives up after 30000 ms (30 s) even if some discoverers are still
                        // running. They are not cancelled at this point.
                        Task.WaitAll(tasks, 30000);
                    }
                    catch (TaskCanceledException ) { }
                    catch(AggregateException) { }
                    // Reached after a normal finish, a timeout, or a cancellation or aggregate
                    // exception. Searching(false) therefore follows each of these endings.
                    this.OnSearching(false);
                    return this.FoundList.Count > 0;

                }, controlledCancelTokenSource.Token);
            }
        }
        /// <summary>
        /// Blocks until a running search task has finished after cancellation. Every exception,
        /// including one raised while waiting, is swallowed.
        /// </summary>
        public void EndSearch()
        {
            try
            {
                if (searchTask != null && searchTask.Status == TaskStatus.Running)
                {
                    try
                    {
                        controlledCancelTokenSource.Cancel();
                    }
                    catch (AggregateException) {}

                    searchTask.Wait();
                }
            }
            catch (Exception )
            {
            }
        }
    }
}
