using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Melletor.DummyInstruments;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{

	/// <summary>
	/// This class is the view-model for  the Instrument Management Window or Instrument
	/// Management tool window.
	/// </summary>
	public class InstrumentsViewModel : ViewModelBase
	{
		private InstrumentList instruments;

		/// <summary>
		/// Gets or sets if a search for instruments is running.
		/// </summary>
		private bool isSearching;

		private Instrument instrument;

		private string instrumentSearchMessage;
		private bool _showOnlyVisible = false;
		private GasAnalyserManagerService gam;
		private IMessageBox confirmPrompt;
		private ConnectedInstrumentsService connectedInstrumentsService;
		private CancellationTokenSource cancelSource = new CancellationTokenSource();
		private bool hasNotDevices;

		/// <summary>
		/// Gets the list of instruments that are either physically connected to the
		/// computer, or have been at some time in the past.
		/// </summary>
		public InstrumentList Instruments
		{
			get { return this.instruments; }
			set { this.Set(ref this.instruments, value); }
		}

		/// <summary>
		/// Gets or sets if a search for instruments is running.
		/// </summary>
		public bool IsSearching
		{
			get { return this.isSearching; }

			set { this.Set(ref this.isSearching, value); }
		}

		/// <summary>
		/// Gets or sets the selected instrument in the list <see cref="Instruments"/>.
		/// </summary>
		public Instrument SelectedInstrument
		{
			get { return this.instrument; }

			set
			{
				this.Set(ref this.instrument, value);
				connectedInstrumentsService.InstrumentSelectedForConnection = value;
				// Only an instrument in the Visible state is offered for connection; any other
				// state, or null, sends a null target so connect is disabled.
				Messenger.Default.Send(new CanConnectMessage(value?.ConnectionState == InstrumentConnectionStates.Visible ? value : null));
				// Focus moves only to a Connected instrument; otherwise a null focus clears any
				// connected-instrument view.
				Messenger.Default.Send(new ConnectedInstrumentFocusChanged(value?.ConnectionState == InstrumentConnectionStates.Connected ? value : null));
			}
		}

		/// <summary>
		/// Gets or sets the message to display in the lower left of the window during
		/// the search operation.
		/// </summary>
		public string InstrumentSearchMessage
		{
			get { return this.instrumentSearchMessage; }

			set { this.Set(ref this.instrumentSearchMessage, value); }
		}

		/// <summary>
		/// Gets or sets the filter to display only visible instruments
		/// </summary>
		public bool ShowOnlyVisible
		{
			get
			{
				return _showOnlyVisible;
			}
			set
			{
				Set(ref _showOnlyVisible, value);
				// Reading the property back has no effect of its own; the filter value is stored
				// by Set and no list rebuild happens here.
				var _ = Instruments;
			}
		}

		/// <summary>
		/// Gets or sets if there are not any  devices on the computer.
		/// </summary>
		public bool HasNotDevices
		{
			get
			{
				return hasNotDevices;
			}
			set
			{
				Set(ref hasNotDevices, value);
			}
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="InstrumentsViewModel" /> class.
		/// </summary>
		public InstrumentsViewModel()
		{

		}
		/// <summary>
		/// Initialises a new instance of the <see cref="InstrumentsViewModel" /> class.
		/// </summary>
		/// <param name="service">The methods on the Gas Analyser manager service.</param>
		/// <param name="msgs">Interface for messages.</param>
		/// <param name="ciSvc">The serivce to manage connections to instruments.</param>
		public InstrumentsViewModel(GasAnalyserManagerService service, IMessageBox msgs,
			ConnectedInstrumentsService ciSvc)
		{
			this.Instruments = new InstrumentList();
			this.gam = service;

			this.InstrumentSearchMessage = "Click Search on the Instrument menu to find nearby or attached instruments";

			this.connectedInstrumentsService = ciSvc;

			this.confirmPrompt = msgs;

			// A false search status marks the end of a search; true values are ignored here.
			Messenger.Default.Register<bool>(this, MessengerTokens.SearchStatus, s =>
			{
				if (!s)
				{
					IsSearching = false;
					InstrumentSearchMessage = "Searching complete.";
					if (Instruments != null)
					{
						// Connect is enabled again only when a search left at least one instrument
						// ticked.
						if (this.Instruments.Any(p => p.IsSelected))
						{
							Messenger.Default.Send(true, MessengerTokens.CanConnectToDevice);
						}

						// Recomputed after every search so the empty-list prompt matches the list
						// contents.
						this.HasNotDevices = !this.Instruments.Any();
					}
				}
			});

			Messenger.Default.Register<DummyInstrument>(
				this,
				MessengerTokens.ConnectToDummyInstrument,
				 i =>
				{
					this.ConnectToDummyAsync(i);
				});

			Messenger.Default.Register<ToggleInstrumentSearch>(
				this,
				s =>
				{
					if (!s.IsSearchingForInstrument)
					{
						this.IsSearching = false;
						this.connectedInstrumentsService.EndInstrumentSearch();
						this.InstrumentSearchMessage = "Searching stopped.";
						return;
					}

					// Cleared up front so the empty-list prompt is hidden while results come in.
					this.HasNotDevices = false;

					// Connect stays disabled until the search reports completion.
					Messenger.Default.Send(false, MessengerTokens.CanConnectToDevice);
					this.InstrumentSearchMessage = "Searching...";
					// Visible only means seen in the current search, so earlier sightings drop
					// back to Disconnected and all ticks are cleared before results arrive.
					foreach (Instrument inst in this.Instruments)
					{
						if (inst.ConnectionState == InstrumentConnectionStates.Visible)
						{
							inst.ConnectionState = InstrumentConnectionStates.Disconnected;
						}

						inst.IsSelected = false;
					}
					// Search is started before IsSearching is set, so the flag turns on only after
					// the service call returns.
					this.connectedInstrumentsService.BeginInstrumentSearch(s.DiscoveryType);

					this.IsSearching = true;
				});

			Messenger.Default.Register<ConnectToInstrumentMessage>(
							this,
							c =>
							{
								this.ConnectToSelected();
							});

			Messenger.Default.Register<DisconnectFromInstrument>(
				this,
				"INSTRUMENTS",
				dc =>
				{
					this.DisconnectFromSelected();
				});

			Messenger.Default.Register<string>(this, MessengerTokens.ReloadInstruments, c =>
			{
				this.LoadInstruments();
			});

			Messenger.Default.Register<string>(this, MessengerTokens.ClearInstruments, async c =>
			{
				await this.ClearInstruments();
			});

			Messenger.Default.Register<InstrumentDiscoveredMessage>(this, ni => this.OnInstrumentDiscovered(ni));

			Messenger.Default.Register<InstrumentDisconnectedMessage>(this, ni => this.OnInstrumentDisconnected(ni));

			Messenger.Default.Register<string>(this, MessengerTokens.DeleteInstrumentRecord,
			m =>
			{
				// The prompt is shown only when there is something to clear.
				if (Instruments.Any())
				{
					var mbResult = MessageBox.Show($"Do you wish to clear the connected instruments history?{Environment.NewLine}(Only instruments that don't have associated downloaded readings will be removed)", "Delete History", MessageBoxButton.YesNo, MessageBoxImage.Warning);
					if (mbResult == MessageBoxResult.Yes)
					{
						ClearinstrumentsHistory();
					}
				}
			});
		}

		/// <summary>
		/// Static, so discovery handling is serialised across every view-model instance, not just
		/// this one.
		/// </summary>
		private static Mutex mut = new Mutex();
		

		/// <summary>
		/// 1. Disconnect any connected instruments;
		/// 2. Remove all referenced instruments from the DB;
		/// 3. remove from the Instruments list
		/// </summary>
		private async Task ClearInstruments()
		{
			// Disconnect runs before the database delete so no connected instrument is left
			// pointing at a removed record.
			this.DisconnectFromSelected();

			await connectedInstrumentsService.DeleteAllInstruments();
			// The list is emptied only after the delete completes; if the delete throws, the list
			// is kept.
			this.Instruments.Clear();

		}

		/// <summary>
		/// Delete the instruments history from the database.
		/// and reload from database.
		/// </summary>
		private async void ClearinstrumentsHistory()
		{
			await connectedInstrumentsService.DeleteAllInstruments();
			this.Instruments.Clear();
			
			// Reload brings back the records the service kept, such as those with downloaded
			// readings.
			LoadInstruments();
		}

		private void ConnectToDummyAsync(DummyInstrument i)
		{
			connectedInstrumentsService.Report(i);
		}


		private void DisconnectFromSelected()
		{
			// Disconnects them if they are checked. The connection state for all other
			// previously connected instruments are changed as well.
			foreach (Instrument inst in this.Instruments)
			{
				if (inst.ConnectionState == InstrumentConnectionStates.Connected
					&& inst.IsSelected)
				{
					this.connectedInstrumentsService.Disconnect(inst);
					inst.IsSelected = false;
				}
			}
			Messenger.Default.Send(new ConnectedInstrumentFocusChanged(null));
		}

		private void ConnectToSelected()
		{
			foreach (Instrument inst in this.Instruments)
			{
				if (inst.ConnectionState == InstrumentConnectionStates.Visible
					&& inst.IsSelected)
				{
					this.connectedInstrumentsService.Connect(inst).FireAndForgetSafeAsync(null);
				}
			}
		}

		private async void LoadInstruments()
		{
			var instr = await gam.GetAllInstrumentsAsync();
		
				// The result is cast to a concrete List; any other collection type throws
				// InvalidCastException here. A record already listed keeps its entry, so a
				// connected or just-found instrument keeps its state and channels.
				foreach (var i in (List<Data.Instrument>)instr)
				{
					if (this.Instruments.FindSerialNumber(i.SerialNumber) == null)
					{
						this.Instruments.Add(new Instrument(i));
					}
				}

                // Sorted by connection state, same ordering as after each discovery.
                this.Instruments.Sort(x => x.ConnectionState, true);
		}

		/// <summary>
		/// Handles the <see cref="InstrumentDiscoveredMessage" /> event that is raised
		/// when an instrument is found.
		/// </summary>
		/// <param name="message">The message containing the discovered instrument.</param>
		public void OnInstrumentDiscovered(InstrumentDiscoveredMessage message)
		{
			// Discoveries can arrive from several threads; the mutex stops two messages for one
			// serial number both adding a new entry.
			mut.WaitOne();

		
				this.InstrumentSearchMessage = "Found " + message.DbRecord.SerialNumber;

				Instrument elt = this.Instruments.FindSerialNumber(message.DbRecord.SerialNumber);

				// Create a new instrument if one doesn't already exist.
				if (elt == null)
				{
					var newrecord = new Instrument(message.DbRecord)
					{
						ConnectionState = InstrumentConnectionStates.Visible,
						IsSelected = true,
						IsNew = true
					};

					Application.Current.Dispatcher.Invoke(() =>
					{
						// The collection is bound to the UI, so it must be changed on the
						// dispatcher thread.
						this.Instruments.Add(newrecord);
					});

					elt = newrecord;
				}

				elt.AddComunicationsChannel(message.Communications);

				// We want the connection state to be visible if it was not already connected.
				if (SelectedInstrument == null)
				{
					// The first instrument found while nothing is selected is ticked and becomes
					// the selection.
					elt.IsSelected = true;
				}
				// A Connected instrument keeps its state; any other state becomes Visible because
				// it was just seen.
				if (elt.ConnectionState != InstrumentConnectionStates.Connected)
				{
					elt.ConnectionState = InstrumentConnectionStates.Visible;
				}

				if (SelectedInstrument == null)
				SelectedInstrument = elt;

				Application.Current.Dispatcher.Invoke(() =>
				{
					this.Instruments.Sort(x => x.ConnectionState, true);
					this.HasNotDevices = !this.Instruments.Any();
				});
			
			

			// If anything above throws the mutex is never released and later discoveries block on
			// WaitOne.
			mut.ReleaseMutex();
		}


		/// <summary>
		/// Handles the <see cref="InstrumentDisconnectedMessage" /> event that is raised
		/// when an instrument is disconnected.
		/// </summary>
		/// <param name="ni">The message containing the disconnected instrument.</param>
		private void OnInstrumentDisconnected(InstrumentDisconnectedMessage ni)
		{
			// Check for a connected instrument in the current collection.
			Instrument elt = this.Instruments.FindSerialNumber(ni.Communications.Information.SerialNumber);
			// Disconnects for serial numbers not in the list are ignored.
			if (elt != null)
			{
				elt.ConnectionState = InstrumentConnectionStates.Disconnected;
			}
		}
	}
}
