using System.Collections.Generic;

using GalaSoft.MvvmLight;

using Newtonsoft.Json;

using OBLAVIK.Instruments.Communications;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
	/// <summary>
	/// Wraps a database instrument record for binding; most properties read and write straight
	/// through to that record.
	/// </summary>
	public class Instrument : ViewModelBase
	{
		private OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument dbInstrument;
		private bool isSelected;
		private InstrumentConnectionStates connectionState;
		private string currentActivity;

		public OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument Data
		{
			get { return dbInstrument; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this is a new instrument never seen before.
		/// </summary>
		public bool IsNew { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether if this instance is selected in the list.
		/// </summary>
		public bool IsSelected
		{
			get => this.isSelected;
			set => this.Set(ref this.isSelected, value);
		}

		/// <summary>
		/// Empty unless the record carries default alarms as JSON.
		/// </summary>
		public List<AlarmTargetSetting> Alarms { get; set; }

		/// <summary>
		/// Gets the serial number of this instrument.
		/// </summary>
		public string SerialNumber
		{
			get
			{
				return this.dbInstrument.SerialNumber;
			}

			set
			{
				this.dbInstrument.SerialNumber = value;
				RaisePropertyChanged("SerialNumber");
			}
		}

		/// <summary>
		/// Gets or sets the product name of this instrument.
		/// </summary>
		public string ProductName
		{
			get
			{
				return this.dbInstrument.ModelName;
			}

			set
			{
				this.dbInstrument.ModelName = value;
				this.RaisePropertyChanged("ProductName");
			}
		}

		/// <summary>
		/// Gets or sets the connection state.
		/// </summary>
		public InstrumentConnectionStates ConnectionState
		{
			get => this.connectionState;
			set => this.Set(ref this.connectionState, value);
		}

		/// <summary>Gets or sets the activity the instruments performing on the GAM.</summary>
		public string CurrentActivity
		{
			get => this.currentActivity;
			set => this.Set(ref this.currentActivity, value);
		}

		/// <summary>Gets the time the instrument was connected.</summary>
		public System.DateTime TimeLastConnected
		{
			get
			{
				// A record that was never connected gives DateTime.MinValue here, not null.
				return this.dbInstrument.TimeMostRecentConnection.GetValueOrDefault();
			}
			set
			{
				this.dbInstrument.TimeMostRecentConnection = value;
				this.RaisePropertyChanged("TimeLastConnected");
			}
		}

		/// <summary>
		/// Gets or sets the version of the firmware that the instrument was last connected
		/// with on the GAM.
		/// </summary>
		public string FirmwareVersion
		{
			get
			{
				return this.dbInstrument.FirmwareVersion;
			}

			set
			{
				this.dbInstrument.FirmwareVersion = value;
				this.RaisePropertyChanged("FirmwareVersion");
			}
		}


		/// <summary>
		/// Gets or sets the next service due date.
		/// </summary>
		public System.DateTime? NextServiceDueDate
		{
			get
			{
				return dbInstrument.NextServiceDueDate;
			}
			
			// Values set here are discarded; the date always comes from the database record.
			set
			{
			}
		}

		/// <summary>
		/// Gets or sets the communications interface that represents the currently connected
		/// communications channel.
		/// </summary>
		public IInstrument Communications { get; internal set; }

		/// <summary>
		/// Gets or sets a collection of other communications channels that have been
		/// discovered.
		/// </summary>
		public List<IInstrument> CommunicationChannels { get; set; } =
			new List<IInstrument>();

			/// <summary>
			/// Initialises a new instance of the <see cref="Instrument" /> class.
			/// </summary>
			public Instrument()
		{
			// A fresh database record, so property accessors never dereference null.
			this.dbInstrument = new OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument();
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="Instrument" /> class from a retreived database instance.
		/// </summary>
		/// <param name="inst">The database instance of the instrument.</param>
		public Instrument(OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument inst)
		{
			dbInstrument = inst;
			// A loaded instrument starts Disconnected; it has no communications channel until one
			// is attached.
			ConnectionState = InstrumentConnectionStates.Disconnected;
			CurrentActivity = string.Empty;
			Alarms = new List<AlarmTargetSetting>();

			if (!string.IsNullOrWhiteSpace(inst.DefaultAlarms))
			{
				// Replaces the empty list; a JSON value of "null" leaves Alarms null.
				Alarms = JsonConvert.DeserializeObject<List<AlarmTargetSetting>>(inst.DefaultAlarms);
			}
		}


		/// <summary>
		/// Provides a string representation of this instrument.
		/// </summary>
		/// <returns>A string representation of this instrument.</returns>
		public override string ToString()
		{
			return this.SerialNumber + " - " + this.ProductName;
		}

		public void AddComunicationsChannel(IInstrument comms)
		{
			// Duplicates are detected by IndexOf, so by the channel's Equals; a channel found
			// twice is kept once.
			if (this.CommunicationChannels.IndexOf(comms) == -1)
				this.CommunicationChannels.Add(comms);
		}
	}
}
