/*
 * Each class is an immutable message: every property is get-only and set once in the constructor,
 * so receivers read exactly what the sender passed. Only the three classes whose constructor takes
 * a sender forward it to MessageBase. The others call MessageBase's parameterless constructor, so
 * their Sender is left null. Several carry no data at all, and for them the message type alone is
 * the signal a receiver registers for.
 */
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    // The messages the client's view models send one another through the MVVM Light messenger,
    // each carrying what its receivers read.

    public class BeginInstrumentActivity : MessageBase
    {
        /// <summary>
        /// The sender goes to MessageBase so that receivers can tell which object began the
        /// activity. Stages is stored as given: nothing here checks that it is positive or that
        /// later stage numbers stay within it.
        /// </summary>
        public BeginInstrumentActivity(object sender, string title, string serialNumber, int stages) : base(sender)
        {
            Title = title; SerialNumber = serialNumber; Stages = stages;
        }
        public string Title { get; }
        public string SerialNumber { get; }
        public int Stages { get; }
    }

    public class UpdateInstrumentActivity : MessageBase
    {
        /// <summary>
        /// No sender is forwarded. Neither the stage nor the percentage is checked, so a value
        /// outside 0–100 reaches the receivers unchanged.
        /// </summary>
        public UpdateInstrumentActivity(int currentStage, string stageMessage, int stagePercentCompleted)
        {
            CurrentStage = currentStage; StageMessage = stageMessage; StagePercentCompleted = stagePercentCompleted;
        }
        public int CurrentStage { get; }
        public string StageMessage { get; }
        public int StagePercentCompleted { get; }
    }

    public class EndInstrumentActivity : MessageBase
    {
        public EndInstrumentActivity(ActivityResults result) { Result = result; }
        public ActivityResults Result { get; }
    }

    public class ToggleInstrumentSearch : MessageBase
    {
        /// <summary>
        /// The flag and the discovery type travel together, so a receiver learns in one message
        /// whether searching starts or stops and for which kind of discovery.
        /// </summary>
        public ToggleInstrumentSearch(bool isSearchingForInstrument, DiscoveryType discoveryType)
        {
            IsSearchingForInstrument = isSearchingForInstrument; DiscoveryType = discoveryType;
        }
        public bool IsSearchingForInstrument { get; }
        public DiscoveryType DiscoveryType { get; }
    }

    /// <summary>
    /// Messages with no members: receivers react to the type alone, and nothing is passed with
    /// them, not even a sender.
    /// </summary>
    public class ConnectToInstrumentMessage : MessageBase { }

    public class DisconnectFromInstrument : MessageBase { }

    public class RefreshInstrumentInfo : MessageBase { }

    public class GPSLocationMessage : MessageBase { }

    public class GPSLocationOrPostionMessage : MessageBase { }

    public class OpenOptionDialogMessage : MessageBase { }

    public class CanConnectMessage : MessageBase
    {
        public CanConnectMessage(ViewModels.Instrument instrument) { Instrument = instrument; }
        public ViewModels.Instrument Instrument { get; }
    }

    public class ConnectedInstrumentFocusChanged : MessageBase
    {
        public ConnectedInstrumentFocusChanged(ViewModels.Instrument instrument) { Instrument = instrument; }
        public ViewModels.Instrument Instrument { get; }
    }

    public class InstrumentConnectedMessage : MessageBase
    {
        public InstrumentConnectedMessage(IInstrument instrument) { Instrument = instrument; }
        public IInstrument Instrument { get; }
    }

    public class InstrumentDiscoveredMessage : MessageBase
    {
        /// <summary>
        /// Pairs the database record with the communications object for the same discovery; neither
        /// is checked for null here.
        /// </summary>
        public InstrumentDiscoveredMessage(Data.Instrument dbRecord, IInstrument communications)
        {
            DbRecord = dbRecord; Communications = communications;
        }
        public Data.Instrument DbRecord { get; }
        public IInstrument Communications { get; }
    }

    public class InstrumentDisconnectedMessage : MessageBase
    {
        public InstrumentDisconnectedMessage(IInstrument communications) { Communications = communications; }
        public IInstrument Communications { get; }
    }

    public class SamplePointUpdatedMessage : MessageBase
    {
        /// <summary>
        /// `this.` is needed because the parameter and the property share the name `samplePoint`;
        /// without it the parameter would be assigned to itself and the property would stay null.
        /// </summary>
        public SamplePointUpdatedMessage(SamplePoint samplePoint) { this.samplePoint = samplePoint; }
        public SamplePoint samplePoint { get; }
    }

    public class SecondLevelGroupRefreshRequestMessage : MessageBase
    {
        /// <summary>
        /// All three values pass to receivers unchecked.
        /// </summary>
        public SecondLevelGroupRefreshRequestMessage(int id, bool reloadTlg, bool highlightFirstNode)
        {
            Id = id; ReloadTlg = reloadTlg; HighlightFirstNode = highlightFirstNode;
        }
        public int Id { get; }
        public bool ReloadTlg { get; }
        public bool HighlightFirstNode { get; }
    }

    public class ApplicationConfigurationChangedMessage : MessageBase
    {
        public ApplicationConfigurationChangedMessage(ApplicationConfig configuration) { Configuration = configuration; }
        public ApplicationConfig Configuration { get; }
    }

    public class NewSitesAndGroupListAvailable : MessageBase
    {
        /// <summary>
        /// Forwards the sender to MessageBase, as BeginInstrumentActivity and
        /// NotEmptySitesAndGroupList do.
        /// </summary>
        public NewSitesAndGroupListAvailable(object sender) : base(sender) { }
    }

    public class NotEmptySitesAndGroupList : MessageBase
    {
        public NotEmptySitesAndGroupList(object sender) : base(sender) { }
    }
}
