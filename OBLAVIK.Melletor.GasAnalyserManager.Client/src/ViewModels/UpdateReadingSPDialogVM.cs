/*
 * Backs a dialog for choosing a sample point for one reading. The user first picks a second-level
 * group, then a sample point from that group's list, and the pair of reading ID and chosen point
 * is sent on a messenger token for saving. All exchange with the rest of the program goes through
 * the default messenger. The model requests the sample points of a group and receives them back
 * later. It also receives selection updates and save errors, and announces cancel as a close
 * message.
 */
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class UpdateReadingSPDialogVM : ModelBase
    {
        public long ReadingId { get; set; }

        private RelayCommand updateReadingSP;

        /// <summary>
        /// Created on first read. Its enabled state is queried again whenever the group or sample
        /// point selection changes, and whenever a CheckCanUpdateReadingSP message arrives.
        /// </summary>
        public RelayCommand UpdateReadingSP
        {
            get
            {
                if (updateReadingSP == null)
                {
                    updateReadingSP = new RelayCommand(() => OnUpdateReadingSP(),  () => CanUpdateReadingSP());
                }

                return updateReadingSP;
            }
        }

        private RelayCommand cancel;

        public RelayCommand Cancel
        {
            get
            {
                if (cancel == null)
                {
                    cancel = new RelayCommand(() => OnCancel());
                }

                return cancel;
            }
        }

        /// <summary>
        /// Groups is filled in the constructor. SPS shows the sample points of the selected group
        /// and is cleared and refilled in place, so bound views keep the same collection object.
        /// </summary>
        public ObservableCollection<ReadingGroupSelection> Groups { get; set; }
        public ObservableCollection<ReadingSPSelection> SPS { get; set; }

        private ReadingGroupSelection selectedGroup;
        public ReadingGroupSelection SelectedGroup
        {
            get { return selectedGroup; }
            set
            {
                Set(() => SelectedGroup, ref selectedGroup, value);
                // A group whose sample points are not yet loaded asks for them, and the list fills
                // when LoadSPForGroupComplete arrives. A null group empties the list.
                if (value == null)
                {
                    SPS.Clear();
                }
                else if (!value.SPLoaded)
                {
                    Messenger.Default.Send(new SecondLevelGroupRefreshRequestMessage(value.SecId, false, false));
                }
                else
                {
                    SPS.Clear();
                    foreach (var item in SelectedGroup.SelectableSP)
                    {
                        SPS.Add(item);
                    }
                }
                UpdateReadingSP.RaiseCanExecuteChanged();
            }
        }

        private ReadingSPSelection selected;

        public ReadingSPSelection Selected
        {
            get { return selected; }
            set
            {
                Set(() => Selected, ref selected, value);
                UpdateReadingSP.RaiseCanExecuteChanged();
            }
        }
        
        private string saveError;
        private ApplicationConfig cfg;

        public string SaveError
        {
            get { return saveError; }
            set { Set(() => SaveError, ref saveError, value); }
        }

        

        /// <summary>
        /// Builds one selection entry for each second-level group across all top-level groups,
        /// passing each one the configured maximum sample point ID length.
        /// </summary>
        public UpdateReadingSPDialogVM(long readingId, List<TopLevelGroupModel> list, ApplicationConfig config)
        {
            ReadingId = readingId;
            Groups = new ObservableCollection<ReadingGroupSelection>();
            SPS = new ObservableCollection<ReadingSPSelection>();
            cfg = config;
            foreach (var topLevel in list)
            {
                foreach (var secondLevel in topLevel.Groups)
                {
                    var grp = new ReadingGroupSelection(topLevel, secondLevel, cfg.MaxSamplePointIdLength);
                    Groups.Add(grp);
                }
            }

            // Subscribes this instance to four tokens: refresh the save command's state, set the
            // selected point, show a save error, and receive a group's sample points together with
            // that group's ID.
            Messenger.Default.Register<string>(this, MessengerTokens.CheckCanUpdateReadingSP, i => { UpdateReadingSP.RaiseCanExecuteChanged(); });
            Messenger.Default.Register<ReadingSPSelection>(this, MessengerTokens.UpdateSelectedReadingSP, UpdateSelectedReadingSP);
            Messenger.Default.Register<string>(this, MessengerTokens.UpdateReadingSPError, i => { OnUpdateReadingSPError(i); });
            Messenger.Default.Register<(SamplePointCollection, int)>(this, MessengerTokens.LoadSPForGroupComplete, i => { OnLoadSPForGroupComplete(i); });
        }

        private void OnLoadSPForGroupComplete((SamplePointCollection sps, int grpId) i)
        {
            // The group matching the reply is loaded, and the list is refilled only if that group
            // is still the selected one.
            var g = Groups.FirstOrDefault(x => x.SecId == i.grpId);
            // A reply whose group ID matches no entry is skipped by the null check.
            g?.LoadSpCollection(i.sps, cfg.MaxSamplePointIdLength);
            if (SelectedGroup == null || SelectedGroup.SecId != i.grpId)
            {
                return;
            }

            SPS.Clear();
            foreach (var sp in SelectedGroup.SelectableSP)
            {
                SPS.Add(sp);
            }
        }

        private void OnUpdateReadingSP()
        {
            // The previous error is cleared before sending. Any failure arrives only later, as an
            // UpdateReadingSPError message.
            SaveError = "";
            Messenger.Default.Send((ReadingId, Selected), MessengerTokens.UpdateReadingSPDB);
        }

        private bool CanUpdateReadingSP()
        {
            // Saving needs a selected group and a selected sample point, and that point's own
            // IsValid must hold.
            return SelectedGroup != null && Selected != null && Selected.IsValid;
        }

        private void OnUpdateReadingSPError(string i)
        {
            // The message is shown after the prefix " Error: ", leading space included.
            SaveError = " Error: " + i;
        }

        private void UpdateSelectedReadingSP(ReadingSPSelection spSelection)
        {
            Selected = spSelection;
        }

        private void OnCancel()
        {
            // Sends false on the close token. This model does not close the dialog itself.
            Messenger.Default.Send(false, MessengerTokens.CloseUpdateReadingSPDialog);
        }
    }
}
