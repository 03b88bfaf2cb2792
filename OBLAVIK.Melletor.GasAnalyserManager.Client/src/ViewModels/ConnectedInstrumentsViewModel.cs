/*
 * Mirrors the service's collection of connected instruments as a list of per-instrument view
 * models and tracks which one is selected. Additions and removals in the service collection are
 * applied on the UI thread, and each newly added instrument becomes the selection. Each selection
 * change sends a refresh message addressed to the selected view model, then broadcasts the focused
 * instrument, or null when it is not connected. Messenger registrations let other screens
 * disconnect the selection, move focus, upload technicians and set the upload permission passed to
 * new instrument view models.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OxyPlot;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class ConnectedInstrumentsViewModel : ViewModelBase, IProgress<OBLAVIK.Instruments.Communications.IInstrument>
    {
        private ConnectedInstrumentsService connectedInstrumentsService;
        private UpdateDownloadService updatedownloadservice;

        private bool admincontrols;

        #region Commands
        public RelayCommand OpenInstrumentsCommand
        {
            get
            {
                // A new command is built on each read. It switches the main window's tab only when
                // the main view model can be resolved.
                return new RelayCommand(() =>
                {
                    var vm = (MainWindowViewModel)App.ServiceProvider.GetService(typeof(MainWindowViewModel));

                    if (vm != null)
                    {
                        vm.CurrentTab = "INSTRUMENTS";
                    }
                });
            }
        }
        #endregion
        public ConnectedInstrumentsViewModel(ConnectedInstrumentsService connectedInstrumentsService, UpdateDownloadService updateDownloadService)
        {
            this.connectedInstrumentsService = connectedInstrumentsService;
            updatedownloadservice = updateDownloadService;

            connectedInstrumentsService.ConnectedInstruments.CollectionChanged += ConnectedInstruments_CollectionChanged;

            Messenger.Default.Register<DisconnectFromInstrument>(this, "CONNECTED_INSTRUMENTS", (dc) =>
            {
              DisconnectFromSelected();
            });

            Messenger.Default.Register<InstrumentConnectedMessage>(this, (m) =>
            {
                // Matched by serial number, so the selection moves to the view model whose
                // instrument reports the same serial as the connected one.
                var found = Instruments.FirstOrDefault(i => i.SerialNumber == m.Instrument.Information.SerialNumber);
                        if(found != null && found != SelectedInstrument)
                            SelectedInstrument = found;
                    });

            // A connected instrument put in focus from the instruments list shows in the panel.
            Messenger.Default.Register<ConnectedInstrumentFocusChanged>(this, m =>
            {
                var shown = Instruments.FirstOrDefault(i => i.Instrument == m.Instrument);
                if (shown != null && shown != SelectedInstrument)
                    SelectedInstrument = shown;
            });

            // The technician editor's upload goes to the instrument in focus.
            Messenger.Default.Register<(TechnicianList, Window)>(this, MessengerTokens.UploadTech, t => this.connectedInstrumentsService.UploadTechniciansAsync(t.Item2, t.Item1));

            // The Guid in the message is ignored; only the permission list is used.
            Messenger.Default.Register<(Guid, List<UserPermission>)> (this, MessengerTokens.UpdatePermissions, (i)=>
            {
                OnUpdatePermissions(i.Item2);
            });
        }

        private void DisconnectFromSelected()
        {
            if (SelectedInstrument != null)
            {
                // Kept in a local because SelectedInstrument is cleared before the removal below.
                var disconnectedInstrument = SelectedInstrument;
                connectedInstrumentsService.Disconnect(SelectedInstrument.Instrument);
                //If we don't specifically set the selected instrument here, things break.
                //GUI bindings don't seem to update when either the service modifies the collection
                //or the selected disconnected instrument gets invalidated.
                SelectedInstrument = null;

                // ensure that the GUI updates to indicate that the instrument is disconnected.
                Instruments.Remove(disconnectedInstrument);
              }
            }

        public ConnectedInstrumentsVMList Instruments { get; set; } = new ConnectedInstrumentsVMList();
  
        private void ConnectedInstruments_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
                // Dispatcher.Invoke runs the update synchronously on the UI thread, where the
                // bound Instruments collection has to be changed.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (e.Action == NotifyCollectionChangedAction.Add)
                    {
                        foreach (Instrument instrument in e.NewItems)
                        {
                            // admincontrols is passed by value, so later permission updates do not
                            // reach view models that already exist.
                            var civm = new CurrentInstrumentViewModel(instrument, connectedInstrumentsService, updatedownloadservice, admincontrols);
                            Instruments.Add(civm);
                            // Each added instrument is selected in turn, so after a multi-item add
                            // the last one ends up selected.
                            SelectedInstrument = civm;
                        }
                    }
                
                    // Checked by OldItems rather than by action, so any change that carries old
                    // items drops them by serial number.
                    if (e.OldItems != null)
                    {
                        foreach (Instrument instrument in e.OldItems)
                          Instruments.RemoveSerialNumber(instrument.SerialNumber);
                    }
                });
        }
        private void OnUpdatePermissions(List<UserPermission> permissions)
        {
            // An empty list gives false, the same result as a list without UploadToInstrument.
            if (permissions.Any())
            {
                admincontrols = permissions.Contains(UserPermission.UploadToInstrument);
                return;
            }
            admincontrols = false;
        }
        /// <summary>
        /// Used to report that something happened to IInstrument.
        /// </summary>
        /// <param name="value"></param>
        public void Report(OBLAVIK.Instruments.Communications.IInstrument value)
        {
        }

        private CurrentInstrumentViewModel selectedInstrument;
        

        public CurrentInstrumentViewModel SelectedInstrument
        {
            get => selectedInstrument;
            set
            {
                Set(ref selectedInstrument, value);

                // if new selected instrument, send a messages.
                if (selectedInstrument != null)
                {
                    // The selected view model is used as the messenger token, so only recipients
                    // registered with that token receive the refresh.
                    Messenger.Default.Send(new RefreshInstrumentInfo(), selectedInstrument);
                }

                // Sent on every set, including null. A selection that is missing or not in the
                // Connected state is broadcast as null.
                Messenger.Default.Send(new ConnectedInstrumentFocusChanged(value != null && value.Instrument.ConnectionState == InstrumentConnectionStates.Connected ? value.Instrument : null));
            }
        }


    }

    public class ConnectedInstrumentsVMList : ObservableCollection<CurrentInstrumentViewModel>
    {
        internal void RemoveSerialNumber(string serialNumber)
        {
            // Returns right after the first match, so only one entry with that serial number is
            // removed. The loop also stops before enumerating past the change, which
            // ObservableCollection's enumerator would reject.
            foreach (CurrentInstrumentViewModel currentInstrument in this)
            {
                if(currentInstrument.SerialNumber ==  serialNumber)
                {
                    Remove(currentInstrument);
                    return;
                }
            }
        }
    }
}
