using Channel = OBLAVIK.Instruments.Communications.Channel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

using OBLAVIK.Instruments.Communications;

using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
	/// <summary>Defines a viewmodel for a Data logging instrument.</summary>
	public class LoggingInstrumentViewModel : ViewModelBase
	{
		#region Fields

		/// <summary>
		/// Does a filter update because the select filter event was triggerred.
		/// </summary>
		private bool isLocalFilterUpdate;
		/// <summary>
		/// the serial number of this instrument.
		/// </summary>
		private string serialNumber;
		/// <summary>
		/// The product name for the instrument.
		/// </summary>
		private string productName;

		/// <summary>
		/// Is the instrument selected for data logging or not.
		/// </summary>
		private bool _isSelectedForDataLog;

		/// <summary>
		/// The instrument is expanded in the data logging window or not
		/// </summary>
		private bool _expanded;

		/// <summary>
		/// The communications layer.
		/// </summary>
		private IInstrument instrumentComms;

		/// <summary>
		/// Captured when a log starts and reused by every later LogData call until the next start.
		/// </summary>
		private List<int> channelids;
		/// <summary>
		/// Should the reading type information be displayed. Specified in the user
		/// settings in the locations, ie the melletor right-hand bar only shows the GAS
		/// channel data, or in the collection manager.
		/// </summary>
		private bool showreadingtypes;

		/// <summary>
		/// The reading types available for this instrument.
		/// </summary>
		private ChannelReadingTypes selectedtypes;

		#endregion Fields

		#region Properties

		/// <summary>Gets or sets the serial number of the instrument.</summary>
		public string SerialNumber
		{
			get => this.serialNumber;
			set => Set(ref this.serialNumber, value);
		}

		/// <summary>Gets or sets the product name.</summary>
		public string ProductName
		{
			get => this.productName;
			set => Set(ref this.productName, value);
		}

		/// <summary>
		/// Gets or sets if this instrument has been selected by the user or not for a data
		/// log session. (Warning this property has a side effect.)
		/// </summary>
		public bool IsSelectedForDataLog
		{
			get => this._isSelectedForDataLog;
			set
			{
				// The setter stores first, then broadcasts, so receivers see the new value already
				// set.
				Set(ref this._isSelectedForDataLog, value);
				// Broadcast is skipped while OnDLFilterChanged sets the value, so that update does
				// not echo back as a new filter request.
				if (this.isLocalFilterUpdate)
				{
					Messenger.Default.Send((this.SerialNumber, value), MessengerTokens.SelectDLInstrumentFilter);
				}
			}
		}

		/// <summary>Gets or sets if this instrument is expanded or not.</summary>
		public bool IsExpanded
		{
			get => this._expanded;
			set => Set(() => this.IsExpanded, ref this._expanded, value);
		}

		/// <summary>Gets the ALGAS channels.</summary>
		public ObservableCollection<InstrumentChannelFilter> Channels { get; set; }

		/// <summary>Provides access to the rest of the instrument properties.</summary>
		public Instrument Instrument { get; }

		/// <summary>Gets the chanel specific reading types supported by this instrument.</summary>
		public ChannelReadingTypes SupportedReadingTypes { get; internal set; }

		#endregion Properties

		#region Constructors

		/// <summary>Initializes a new instance of the <see cref="LoggingInstrumentViewModel" /> class.</summary>
		/// <param name="ni">The instrument to construct this instance on.</param>
		/// <param name="ShowReadingTypes">Should the instrument channels show all reading types.</param>
		public LoggingInstrumentViewModel(Instrument ni, bool ShowReadingTypes)
		{
			this.Instrument = ni;
			this.instrumentComms = ni.Communications;
			this.SerialNumber = ni.SerialNumber;
			// Local updates are on by default, so user ticks are broadcast.
			this.isLocalFilterUpdate = true;
			this.showreadingtypes = ShowReadingTypes;
			this.Channels = new ObservableCollection<InstrumentChannelFilter>();

			Messenger.Default.Register<RefreshInstrumentInfo>(this, async rii =>
			{
				await this.GetInstrumentInfo();
			});

			Messenger.Default.Register<string>(this, MessengerTokens.SelectDLFilter, i =>
			{
				this.OnDLFilterChanged(i);
			});
		}

		#endregion Constructors

		#region Methods

		/// <summary>Retrieves information from the instrument.</summary>
		public async Task GetInstrumentInfo()
		{
			// Waits ten seconds before querying, then clears the channels even if the query later
			// fails.
			await Task.Delay(10000);
			Channels.Clear();
			try
			{
				InstrumentInformation info = await this.instrumentComms.GetInformationAsync(CancellationToken.None);
				OBLAVIK.Instruments.Communications.Data.InstrumentConfiguration config = await this.instrumentComms.GetConfigurationAsync(CancellationToken.None);
				// The configuration value is cast straight to the flags enum; a missing key throws
				// and is swallowed below.
				this.SupportedReadingTypes = (ChannelReadingTypes) config[OBLAVIK.Instruments.Communications.Data.ConfigurationId.SupportedReadingTypes].Value;

				this.ProductName = info.ModelName;

				List<Channel> channels = await this.instrumentComms.GetChannelsAsync(CancellationToken.None);
				
				// A Melletor sets no display unit (004): its channels are listed in the unit it reads.
				foreach (Channel chan in channels)
						if ((chan.DisplayUoM ??= chan.InternalUoM) != null)
							Channels.Add(new InstrumentChannelFilter(this.SerialNumber, chan, this.showreadingtypes, false, this.SupportedReadingTypes));
			}
			catch
			{ }
		}

		/// <summary>Retrieves datalog information from the instrument.</summary>
		/// <param name="startlog"></param>
		/// <returns>The tuple containing java script object and the list of data log values to save to DB.</returns>
		public async Task<(List<DataLogValue> toDB, Dictionary<string, double> toJS)> LogData(bool startlog = false)
		{
			// Channel and reading-type choices are snapshotted only when startlog is true; calling
			// first with false passes null channel ids.
			if (startlog)
			{
				this.channelids = Channels.Where(x => x.IsSelected)
					.Select(x => x.Channel.Id).ToList();

				// Reset before OR-ing so types from a previous session do not carry over.
				this.selectedtypes = default;
				foreach (var ch in Channels)
				{
					if (ch.IsSelected)
					{
						if (this.showreadingtypes)
						{
							foreach (ChannelReadingTypeFilter type in ch.ReadingTypes)
							{
								if (type.IsSelected)
								{
									this.selectedtypes |= type.ReadingType;
								}
							}
						}
						else
						{
							// Without reading-type display each chosen channel logs only the plain
							// Reading value.
							this.selectedtypes |= ChannelReadingTypes.Filtered;
						}
					}
				}
			}

			var info =  (await this.instrumentComms.GetChannelReadingsAsync(
				this.channelids,
				this.selectedtypes,
				CancellationToken.None)).ToList();
			
			var dlValues = new List<DataLogValue>();
			var toJS = new Dictionary<string, double>();

			foreach (var reading in info)
			{
				// First throws if the instrument returns a channel id not in Channels.
				var iChannel = Channels.Where(x => x.Channel.Id == reading.Id).First();

				if (this.showreadingtypes)
				{
					foreach (ChannelReadingTypeFilter type in iChannel.ReadingTypes)
					{
						// Types selected but absent from this reading are skipped rather than
						// failing.
						if (type.IsSelected && reading.Values.ContainsKey(type.ReadingType))
						{
							var dlRecord = new DataLogValue
							{
								Instrumentid = this.Instrument.Data.Id,
								InstrumentSerialNumber = this.Instrument.SerialNumber,
								DeviceChannelId = reading.Id,
								Value = reading.Values[type.ReadingType],
								ValueType = type.ReadingType,
								Property = iChannel.Property
							};
							dlValues.Add(dlRecord);
							// Keys must be unique; two entries with the same serial and name make
							// Add throw.
							toJS.Add(type.Serial +" - "+ type.Name, reading.Values[type.ReadingType].Number);
						}
					}
				}
				else
				{
					var dlRecord = new DataLogValue
					{
						Instrumentid = this.Instrument.Data.Id,
						InstrumentSerialNumber = this.Instrument.SerialNumber,
						DeviceChannelId = reading.Id,
						Value = reading.Values[ChannelReadingTypes.Filtered],
						ValueType = ChannelReadingTypes.Filtered,
						Property = iChannel.Property
					};
					dlValues.Add(dlRecord);
					toJS.Add(iChannel.Serial + " - " + iChannel.Channel.Name, reading.Values[ChannelReadingTypes.Filtered].Number);
				}
			}

			return (dlValues, toJS);
		}

		/// <summary>
		/// Performs an event trigger for an external source to the class instance that has requested a change to the IsSelectedForDataLog field.
		/// If the InstrumentSerialNumber is this class's SerialNumber then the channels field will be tested for selected values and IsSelectedForDataLog set appropriately.
		/// </summary>
		/// <param name="i">The events instrument serial number to filter on.</param>
		private void OnDLFilterChanged(string i)
		{
			// Cleared so the setter below does not broadcast; restored afterwards so user ticks
			// broadcast again.
			this.isLocalFilterUpdate = false;
			if (this.SerialNumber == i)
			{
				// The instrument counts as selected when any of its channels is ticked.
				this.IsSelectedForDataLog = this.Channels.Any(x => x.IsSelected);
			}
			this.isLocalFilterUpdate = true;
		}

		#endregion Methods
	}
}
