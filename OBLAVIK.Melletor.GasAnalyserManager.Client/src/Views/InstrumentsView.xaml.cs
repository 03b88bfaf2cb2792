using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Melletor.DummyInstruments;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// The instruments tab: its buttons send the search, connect and disconnect messages that
    /// InstrumentsViewModel answers, and the dummy instrument for trying without hardware.
    /// </summary>
    public partial class InstrumentsView : UserControl
    {
        public InstrumentsView()
        {
            InitializeComponent();
        }

        private void OnSearch(object sender, RoutedEventArgs e) => Messenger.Default.Send(new ToggleInstrumentSearch(true, (DiscoveryType)cbSearchType.SelectedItem));

        private void OnStopSearch(object sender, RoutedEventArgs e) => Messenger.Default.Send(new ToggleInstrumentSearch(false, (DiscoveryType)cbSearchType.SelectedItem));

        private void OnConnect(object sender, RoutedEventArgs e) => Messenger.Default.Send(new ConnectToInstrumentMessage());

        private void OnDisconnect(object sender, RoutedEventArgs e) => Messenger.Default.Send(new DisconnectFromInstrument(), "INSTRUMENTS");

        // The panel's own Disconnect: the instrument it shows, and a running data log stops.
        private void OnDisconnectConnected(object sender, RoutedEventArgs e) => Messenger.Default.Send(new DisconnectFromInstrument(), "CONNECTED_INSTRUMENTS");

        private void OnDummy(object sender, RoutedEventArgs e) => Messenger.Default.Send(new DummyInstrument(), MessengerTokens.ConnectToDummyInstrument);
    }
}
