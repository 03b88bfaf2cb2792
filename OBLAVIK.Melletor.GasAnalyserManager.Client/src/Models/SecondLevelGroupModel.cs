/*
 * Presents one second-level group and its sample points for editing in WPF, wrapping a
 * SecondLevelGroup data object (Slg) and a SamplePointModels collection. Almost all coordination
 * with the rest of the client goes through the MvvmLight Messenger: InitialiseHandlers registers
 * handlers for loading, batch creation, deletion, selection, permissions, settings and save
 * results, and most handlers first check that the message is meant for this group's Id. Unsaved
 * state is the group's own IsDirty flag plus each sample point's ToSave flag, and changes to it
 * are announced with CheckUnsaved. Saving is two-step: ExecuteSave sends a SaveChanges message and
 * HandleSLGSaveResult reacts to the reply, refreshing the snapshot that RevertChanges restores.
 * Group names and sample point labels are checked for duplicates against the sibling groups held
 * by the parent TopLevelGroupModel.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GongSolutions.Wpf.DragDrop;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    /// <summary>
    /// Acts both as the bound model of a group node and as the GongSolutions drop target that
    /// receives sample points dragged in from other groups.
    /// </summary>
    public class SecondLevelGroupModel : ModelBase, IDropTarget
    {
        /// <summary>
        /// Covers edits to the group record only; edits to sample points are tracked by their own
        /// ToSave flags.
        /// </summary>
        private bool isDirty;

        /// <summary>
        /// Sample points are only consulted once SPLoaded is true, so a group whose points were
        /// never loaded reports unsaved only for its own fields.
        /// </summary>
        public bool CheckIsDirty
        {
            get { 
                if (IsDirty)
                    return true;
                if (SPLoaded)
                    return SamplePoints.Any(x => x.ToSave);
                return false;
            }
        }

        /// <summary>
        /// Unlike CheckIsDirty this scans SamplePoints whether or not they were loaded; CanSave and
        /// several bindings rely on it.
        /// </summary>
        public bool IsDirtySecondLevelAndSamplePoints
        {
            get { return IsDirty || SamplePoints.Any(x => x.ToSave); }
        }

        public bool IsDirty
        {
            get { return isDirty; }
            // CheckUnsaved is sent only on a real change and before the field is updated;
            // MvvmLight sends synchronously, so handlers still read the previous value.
            set
            {
                if (isDirty != value) Messenger.Default.Send("", MessengerTokens.CheckUnsaved);
                Set(ref isDirty, value);
                RaisePropertyChanged("IsDirtySecondLevelAndSamplePoints");
            }
        }

        /// <summary>
        /// Maintained by hand by the add, clone, batch, delete and load paths; OnCheckSPToSave
        /// compares it with SamplePoints.Count to tell whether the collection is in step.
        /// </summary>
        public int SPCount { get; set; }
        private readonly IMessageBox configurationMessage;
        private readonly TopLevelGroupModel _topLevelGroupModel;
        /// <summary>
        /// Snapshot of Slg restored by RevertChanges; retaken after every successful save.
        /// </summary>
        private SecondLevelGroup preEditCopyOfGroup;
        /// <summary>
        /// Ids of the sample points currently selected, kept up to date from SPSelectionChanged
        /// messages and used for bulk field propagation and reordering.
        /// </summary>
        private HashSet<int> selectedSP;

        /// <summary>
        /// Backing record; Id, ParentId, Name and the date properties read from it and write
        /// through to it, so replacing it changes what they return.
        /// </summary>
        public SecondLevelGroup Slg { get; set; }

        public LevelConfig Config { get; set; }

        /// <summary>
        /// Maximum sample point id length from the configuration, passed to the multi-create
        /// dialog.
        /// </summary>
        private int topLabelSize;

        #region Data model properties

        private int _id;
        /// <summary>
        /// The getter reads Slg while Set compares against the _id shadow field, so change
        /// notification depends on the shadow value, not on Slg.
        /// </summary>
        public int Id
        {
            get { return Slg.Id; }
            set
            {
                Slg.Id = value;
                Set(() => Id, ref _id, value);
            }
        }

        private int _parentid;
        public int ParentId
        {
            get { return Slg.ParentId; }
            set
            {
                Slg.ParentId = value;
                Set(() => ParentId, ref _parentid, value);
            }
        }

        private string _name;

        /// <summary>
        /// Assigning Name always sets IsDirty, even with an unchanged value, which is why the
        /// constructors, SyncValue and RevertChanges reset IsDirty straight after.
        /// </summary>
        public string Name
        {
            get { return Slg.Name; }
            set
            {
                // Validation runs only when the value differs from the shadow field; it works on
                // the trimmed text, so "Boiler " is checked as "Boiler".
                if (_name != value)
                {
                    Validate("Name", value?.Trim(), false);
                }
                // SaveCommand is created in InitialiseHandlers, which both constructors call after
                // assigning Name, so the null check covers construction.
                SaveCommand?.RaiseCanExecuteChanged();
                Slg.Name = value;
                Set(() => Name, ref _name, value);
                IsDirty = true;
            }
        }

        private string parentGroupName;
        public string ParentGroupName
        {
            get { return parentGroupName; }
            set { Set(ref parentGroupName, value); }
        }

        private string topLevelGroupLabel;
        public string TopLevelGroupLabel
        {
            get { return topLevelGroupLabel; }
            set { Set(ref topLevelGroupLabel, value); }
        }

        /// <summary>
        /// Like the other data properties, writes go to Slg and the shadow field only feeds change
        /// notification.
        /// </summary>
        private DateTime _datecreated;
        public DateTime DateCreatedUTC
        {
            get { return Slg.DateCreatedUTC; }
            set
            {
                Slg.DateCreatedUTC = value;
                Set(() => DateCreatedUTC, ref _datecreated, value);
            }
        }


        private DateTime? _datemodified;

        public DateTime? DateModifiedUTC
        {
            get { return Slg.DateModifiedUTC; }
            set
            {
                Slg.DateModifiedUTC = value;
                Set(() => DateModifiedUTC, ref _datemodified, value);
            }
        }

        public bool ToRemove;
        #endregion

        #region Helper properties and commands

        private bool _isSelected;
        /// <summary>
        /// Selecting puts focus on the name and tells listeners which group is active; deselecting
        /// clears the selection of every sample point so none remains selected inside a hidden
        /// group.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                Set(() => IsSelected, ref _isSelected, value);
                if (value)
                {
                    IsNameFocused = true;
                    Messenger.Default.Send(this, MessengerTokens.SecondLevelSelectedChanged);
                    CloneSP.RaiseCanExecuteChanged();
                }
                else
                {
                    foreach (var s in SamplePoints)
                        s.IsSelected = false;
                }
                // Runs in both cases because whether reordering is offered depends on the group's
                // state.
                ChangeOrderSP.RaiseCanExecuteChanged();
            }
        }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { Set(() => IsExpanded, ref _isExpanded, value); }
        }

        private bool canEdit;
        /// <summary>
        /// CanSave reads CanEdit, so the save command is re-queried on every change.
        /// </summary>
        public bool CanEdit
        {
            get { return canEdit; }
            set
            {
                Set(ref canEdit, value);
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
        /// <summary>
        /// This and the two permission flags below are set from the user's permissions in
        /// OnUpdatePermissions and feed the sample point command predicates.
        /// </summary>
        private bool canCreateSP;
        public bool CanCreateSP
        {
            get { return canCreateSP; }
            set { Set(ref canCreateSP, value); }
        }

        private bool canEditSP;
        public bool CanEditSP
        {
            get { return canEditSP; }
            set { Set(ref canEditSP, value); }
        }

        private bool canDeleteSP;
        public bool CanDeleteSP
        {
            get { return canDeleteSP; }
            set
            {
                Set(ref canDeleteSP, value);
            }
        }

        private bool isNameFocused;

        public bool IsNameFocused
        {
            get { return isNameFocused; }
            set { Set(() => IsNameFocused, ref isNameFocused, value); }
        }

        /// <summary>
        /// Turned off while a save or a delete confirmation is pending and back on when the answer
        /// arrives.
        /// </summary>
        private bool _editorEnabled;

        public bool EditorEnabled
        {
            get { return _editorEnabled; }
            set { Set(() => EditorEnabled, ref _editorEnabled, value); }
        }

        public int IdIdentifierMaxLength => 12;

        /// <summary>
        /// Static, so all instances share one value and setting it through any group changes what
        /// every group returns; only the group that set it raises the notification.
        /// </summary>
        public static string secondLevelName;
        public string SecondLevelGroupName
        {
            get { return secondLevelName; }
            set { Set(ref secondLevelName, value); }
        }

        /// <summary>
        /// Holds either the local error text from ExecuteSave or the message returned with the save
        /// result.
        /// </summary>
        private string saveMessage;
        public string SaveResultMessage
        {
            get { return saveMessage; }
            set { Set(ref saveMessage, value); }
        }

        /// <summary>
        /// Display text derived from the GPS setting by SeLocation.
        /// </summary>
        private string location;
        public string Location
        {
            get { return location; }
            set { Set(ref location, value); }
        }

        /// <summary>
        /// Initial label given to new template and cloned sample points.
        /// </summary>
        public string LabelMask { get; private set; }
        #endregion

        public SamplePointModels SamplePoints { get; set; }
        public RelayCommand SaveCommand { get; set; }
        public RelayCommand CancelCommand { get; set; }
        /// <summary>
        /// True once the group's points have been loaded or filled in by a batch; it gates
        /// CheckIsDirty, the load handler and, across groups, how ValidateLabel searches saved
        /// labels.
        /// </summary>
        public bool SPLoaded { get; set; }

        private RelayCommand _newSPCommand;
        /// <summary>
        /// Built on first access; it stays disabled until CanAddSP holds, i.e. the user may create
        /// points and the group has a saved Id.
        /// </summary>
        public RelayCommand NewSPCommand
        {
            get
            {
                if (_newSPCommand == null)
                    _newSPCommand = new RelayCommand(
                        () => { AddNewSP(); },
                        () => CanAddSP(), false);
                return _newSPCommand;
            }
        }

        /// <summary>
        /// Takes an externally supplied record only when the group has no unsaved edits, so local
        /// changes are never overwritten; the Name assignment marks the group dirty and the next
        /// line clears it.
        /// </summary>
        public void SyncValue(SecondLevelGroup value)
        {
            if (!IsDirty)
            {
                Slg = value;
                Name = Slg.Name;
                IsDirty = false;
            }

        }

        private RelayCommand _newMultiSPCommand;
        public RelayCommand NewMultiSPCommand
            {
            get
            {
                if (_newMultiSPCommand == null)
                    _newMultiSPCommand = new RelayCommand(
                        () => { OnOpenMultiSpDialog(); },
                        () => CanAddSP(), false);
                return _newMultiSPCommand;
            }
        }

        private RelayCommand _deleteSelectedSP;
        /// <summary>
        /// Requires delete permission and at least one selected point; the null check keeps the
        /// predicate from failing before SamplePoints exists.
        /// </summary>
        public RelayCommand DeleteSelectedSP
        {
            get
            {
                if (_deleteSelectedSP == null)
                    _deleteSelectedSP = new RelayCommand(
                        () => { OnDeleteSPSelected(); },
                        () => CanDeleteSP && SamplePoints != null && SamplePoints.Any(x => x.IsSelected), false);
                return _deleteSelectedSP;
            }
        }

        private RelayCommand _cloneSP;
        public RelayCommand CloneSP
        {
            get
            {
                if (_cloneSP == null)
                    _cloneSP = new RelayCommand(
                        () => { OnCloneSP(); },
                        () => CanCloneSP(), false);
                return _cloneSP;
            }
        }

        private RelayCommand<ChangeOrderOption> _changeOrderSP;
        /// <summary>
        /// Reorders the points whose ids are in selectedSP according to the option, then re-queries
        /// the save command.
        /// </summary>
        public RelayCommand<ChangeOrderOption> ChangeOrderSP
        {
            get
            {
                if (_changeOrderSP == null)
                {
                    _changeOrderSP = new RelayCommand<ChangeOrderOption>(
                        i => { SamplePoints.ChangeOrder(i, selectedSP); SaveCommand.RaiseCanExecuteChanged(); },
                        i => CanOrderSp());
                }

                return _changeOrderSP;
            }
        }
        /// <summary>
        /// Builds the model for an existing group. The order matters: Slg must be assigned before
        /// Id and Name because those go through it, Config before SeLocation, ParentId and Id
        /// before the sample point collection that receives them, and InitialiseHandlers before the
        /// last line because it creates SaveCommand.
        /// </summary>
        public SecondLevelGroupModel(TopLevelGroupModel topLevelGroupModel, SecondLevelGroup group, LevelConfig config, string labelmask = "")
        {
            _topLevelGroupModel = topLevelGroupModel;
            // The message box service is resolved once from the application's service provider and
            // later used for the cancel prompt.
            configurationMessage = (IMessageBox)App.GetServiceProvider().GetService(typeof(IMessageBox));
            selectedSP = new HashSet<int>();
            SPLoaded = false;

            Slg = group;
            Id = group.Id;
            // Runs duplicate-name validation against the parent's groups and marks the group
            // dirty, which the next line undoes.
            Name = group.Name;
            IsDirty = false;
            TopLevelGroupLabel = config.Settings.TopLevelGroupName;
            topLabelSize = config.Settings.MaxSamplePointIdLength;
            ParentGroupName = _topLevelGroupModel.Name;
            Config = config;
            LabelMask = labelmask;
            SeLocation();
            ParentId = group.ParentId;
            DateCreatedUTC = group.DateCreatedUTC;
            DateModifiedUTC = group.DateModifiedUTC;
            SamplePoints = new SamplePointModels(ParentId, Id, Config, labelmask);
            SPCount = SamplePoints.Count;
            // Hooked before any points are added so each added point gets its SamplePointChanged
            // handler.
            SamplePoints.CollectionChanged += SamplePointsOnCollectionChanged;
            // True takes the pre-edit snapshot of the record just assigned.
            InitialiseHandlers(true);
            SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Only "Name" has rules: the string check runs first and the duplicate check only if it
        /// passes, so at most one of the two errors is added.
        /// </summary>
        private bool Validate(string propertyName, string value, bool isWhitespaceAllowed = true)
        {
            if (propertyName.Equals("Name"))
            {
                if(!ValidateString(propertyName, value, isWhitespaceAllowed))
                    return false;

                if (!ValidateDuplicateGroups(propertyName, value))
                    return false;
            }
            return true;
        }
        
        /// <summary>
        /// Returns true when no other group of the same parent has the name, compared
        /// case-insensitively; for example a sibling "Boiler" and a typed "boiler" add the
        /// duplicate error and return false.
        /// </summary>
        private bool ValidateDuplicateGroups(string propertyName, string value)
        {
            // Clears any earlier error first so a name that is now unique loses its stale message.
            RemoveError(propertyName);

            var hasError = true;

            // The parent's Groups may include this model, which is passed over, so a group whose
            // stored name already equals the typed value is not a duplicate of itself.
            if (_topLevelGroupModel != null && _topLevelGroupModel.Groups.Any(g => g != this && g.Name != null && g.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                AddError(propertyName, Resources.DuplicateGroupErrorMessage);
                hasError = false;
            }
            else
            {
                RemoveError(propertyName);
            }

            return hasError;
        }

        /// <summary>
        /// Each point is asked by id to revalidate itself, as the new user settings may affect its
        /// validity.
        /// </summary>
        private void OnUserSettingsChanged()
        {
            foreach (var c in SamplePoints)
            {
                Messenger.Default.Send(c.GetSamplePoint().Id, MessengerTokens.CheckIsValidSamplePoint);
            }
        }

        /// <summary>
        /// Receives labels freed by a deletion anywhere in the same parent, including this group's
        /// own broadcast; only points whose current or saved label is in the set are revalidated,
        /// so their duplicate errors can clear.
        /// </summary>
        private void OnSpWereDeleted((int groupId, HashSet<string> labels) parameters)
        {
            if(ParentId == parameters.groupId)
                foreach (var c in SamplePoints)
                {
                    // The set arrives built with OrdinalIgnoreCase in OnDeleteSPConfirmed, so
                    // these lookups ignore case.
                    if (parameters.labels.Contains(c.Label) || parameters.labels.Contains(c.LabelFromDB))
                        ValidateLabel(c.Value, "Label");
                }
        }

        /// <summary>
        /// Maps the GPS setting for display: "All" becomes "On", null or empty becomes "Off", any
        /// other value is shown as is.
        /// </summary>
        private void SeLocation()
        {
            var loc = Config.UserSettings.GPSLocation;
            Location = loc == "All" ? "On" : string.IsNullOrEmpty(loc) ? "Off" : loc;
        }

        /// <summary>
        /// Keeps SamplePointChanged subscriptions in step with Add and Remove; other actions such
        /// as a Clear only raise the combined dirty property.
        /// </summary>
        private void SamplePointsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var item in e.NewItems)
                {
                    ((SamplePointViewModel)item).SamplePointChanged += OnSamplePointChanged;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var item in e.OldItems)
                {
                    ((SamplePointViewModel)item).SamplePointChanged -= OnSamplePointChanged;
                }
            }
            RaisePropertyChanged("IsDirtySecondLevelAndSamplePoints");
        }

        /// <summary>
        /// Checks a label in three stages, each adding or removing its own error: duplicated inside
        /// this group, used by a point in another group, or matching a saved label elsewhere in the
        /// site. The later stages run only when the first passes, so a label duplicated inside the
        /// group leaves the site errors as they were.
        /// </summary>
        private void ValidateLabel(SamplePointModel model, string propertyName)
        {
            if(propertyName == "Label")
            {
                //internal validation
                var isNonUniqueForThisGroup = SamplePoints.Count(x => x.Label == model.Label) > 1;
                UpdateExternalError(model, propertyName, Resources.CannotCreateIdIdentifierNonUniqueMessage, isNonUniqueForThisGroup, false);

                if (!isNonUniqueForThisGroup)
                {
                    //External validation
                    bool isNonUniqueForTheSite =
                        _topLevelGroupModel.Groups.Where(x => x.Name != this.Name).Any(t => t.SamplePoints.Any(
                            x => x.Label == model.Label));

                    UpdateExternalError(model, propertyName, Resources.CannotCreateIdIdentifierNonUniqueforSiteMessage, isNonUniqueForTheSite, false);

                    //External validation for the site's SPs if not loaded but saved
                    //To save reading from the database
                    var notLoadedGroups = _topLevelGroupModel.Groups.Any(x => x.SPLoaded);
                    bool isNonUniqueInSavedSPs = false;

                    // When the label already clashes with a current label and no group is loaded,
                    // this stage is skipped and its error is removed.
                    if (!isNonUniqueForTheSite || notLoadedGroups)
                    {
                        // With some groups loaded, loaded groups are checked by their saved labels
                        // and the rest by the parent's label cache.
                        if (notLoadedGroups)
                        {
                            //loaded groups validation
                            bool loadedGroupsMatch =
                                _topLevelGroupModel.Groups.Where(x => x.SPLoaded && x.Name != this.Name).Any(t => t.SamplePoints.Any(
                                    x => x.LabelFromDB == model.Label));

                            //not loaded groups cache validation
                            var excludedGroupIds = new HashSet<int>(_topLevelGroupModel.Groups
                                .Where(x => x.SPLoaded || x.Name == this.Name).Select(x => x.Id));

                            // The comparison with true turns a missing cache into "no match".
                            bool cachedGroupsMatch =
                                _topLevelGroupModel.LabelsCash?.Where(gr => !excludedGroupIds.Contains(gr.Key))
                                .Any(x => x.Value.Contains(model.Label)) == true;

                            // For example, a new label "A-01" in this group with another loaded
                            // group holding a saved "A-01" gives loadedGroupsMatch true and the
                            // saved-label error is added.
                            isNonUniqueInSavedSPs = loadedGroupsMatch || cachedGroupsMatch;
                        }
                        else
                        {
                            isNonUniqueInSavedSPs =
                            _topLevelGroupModel.Groups.Where(x => x.Name != this.Name).Any(t => t.SamplePoints.Any(
                                x => x.LabelFromDB == model.Label));
                        }
                    }
                    UpdateExternalError(model, propertyName, Resources.CannotCreateIdIdentifierNonUniqueSavedforSiteMessage, isNonUniqueInSavedSPs, false);

                    // Once the label is clear everywhere, the first point carrying it that is not
                    // marked for saving compares its fields with their initial state.
                    if (!isNonUniqueForTheSite && !isNonUniqueInSavedSPs)
                    {
                        var sample = SamplePoints.FirstOrDefault(x => x.Label == model.Label);
                        if(sample != null && !sample.ToSave)
                        {
                            sample.CheckFieldWithInitialState();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the view model wrapping this model; First throws when none exists, so the model
        /// must belong to this group's collection.
        /// </summary>
        private void UpdateExternalError(SamplePointModel model, string propertyName, string errorMessage, bool addOrRemove, bool isProperty)
        {
            SamplePoints.First(x => x.Value == model).UpdateExternalErrors(propertyName, errorMessage, addOrRemove, isProperty);
        }

        /// <summary>
        /// Only label changes need the duplicate checks; any change can alter whether saving is
        /// allowed, so the save command is always re-queried.
        /// </summary>
        private void OnSamplePointChanged(object sender, PropertyChangedEventArgs e)
        {
            var s = sender as SamplePointModel;
            if (s != null && e.PropertyName == "Label")
            {
                ValidateLabel(s, e.PropertyName);
            }

            SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Creates the commands, optionally snapshots the record, and registers this instance for
        /// broadcast messages; because every group receives them, the handlers filter by group or
        /// parent id themselves.
        /// </summary>
        private void InitialiseHandlers(bool prepareCopyOfGroup)
        {
            //Initialise the command handlers
            SaveCommand = new RelayCommand(() => ExecuteSave(),
                () => CanSave());
            CancelCommand = new RelayCommand(() => ExecuteCancel(),
                CanEdit);

            //Create a copy of the group model in order to be able to cancel no unsaved changes
            if (prepareCopyOfGroup)
                preEditCopyOfGroup = Cloner<SecondLevelGroup>.Clone(Slg);

            // Registered without a token, so each group receives every group's save result and
            // HandleSLGSaveResult picks its own by Id.
            Messenger.Default.Register<SaveChangesResult<SecondLevelGroupModel>>(this, a => HandleSLGSaveResult(a));

            Messenger.Default.Register<string>(this, MessengerTokens.CheckSPToSave, i => OnCheckSPToSave());

            Messenger.Default.Register<(int, List<string>, SamplePointModel)>(this, MessengerTokens.CreateSPBatch, i => OnCreateSPBatch(i));

            Messenger.Default.Register<bool>(this, MessengerTokens.DeleteSPConfirmed, i => OnDeleteSPConfirmed(i));

            // Loading finishes on another context; the handler itself moves the collection work
            // onto the UI dispatcher.
            Messenger.Default.Register<(SamplePointCollection, int)>(this, MessengerTokens.LoadSPForGroupComplete, async i => await OnLoadSPForGroupCompleteAsync(i));

            Messenger.Default.Register<(int, bool)>(this, MessengerTokens.SPSelectionChanged, i => OnSPSelectionChanged(i));

            Messenger.Default.Register<(int, int, string, object)>(this, MessengerTokens.PropagateSPChanges, i => OnSPPropagateChanges(i));

            Messenger.Default.Register<SamplePoint>(this, MessengerTokens.AddSPForReading, i => OnAddSPForReading(i));

            // Permission updates are applied on the UI thread because they raise command changes
            // that bound controls observe.
            Messenger.Default.Register<(Guid, List<UserPermission>)>(this, MessengerTokens.UpdatePermissions, i => Application.Current?.Dispatcher?.Invoke(() => OnUpdatePermissions(i.Item2)));

            Messenger.Default.Register<GPSLocationMessage>(this, c => SeLocation());


            Messenger.Default.Register<UserSettings>(this, MessengerTokens.UserSettingsChanged, 
                i =>
                {
                    OnUserSettingsChanged();
                });


            // Lets another component revert this group's unsaved edits without the cancel prompt.
            Messenger.Default.Register<string>(this, MessengerTokens.RevertUnsavedChanges, 
                i =>
                {
                    RevertChanges();
                });

            Messenger.Default.Register<(int, HashSet<string>)>(this, MessengerTokens.SpWereDeleted, x => OnSpWereDeleted(x));
        }

        /// <summary>
        /// Maps each permission to its flag, re-enables the editor and re-queries every command
        /// whose predicate reads these flags.
        /// </summary>
        internal void OnUpdatePermissions(List<UserPermission> i)
        {
            CanEdit = i.Contains(UserPermission.EditSLG);
            CanCreateSP = i.Contains(UserPermission.CreateID);
            CanEditSP = i.Contains(UserPermission.EditID);
            CanDeleteSP = i.Contains(UserPermission.DeleteID);
            EditorEnabled = true;
            NewSPCommand.RaiseCanExecuteChanged();
            NewMultiSPCommand.RaiseCanExecuteChanged();
            CloneSP.RaiseCanExecuteChanged();
            DeleteSelectedSP.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Builds an unsaved group under the given parent with Id 0. The name is left empty and
        /// IsDirty stays true, so the new group counts as unsaved until saved or reverted.
        /// </summary>
        public SecondLevelGroupModel(TopLevelGroupModel topLevelGroupModel, List<UserPermission> p)
        {
            _topLevelGroupModel = topLevelGroupModel;
            configurationMessage = (IMessageBox)App.GetServiceProvider().GetService(typeof(IMessageBox));
            selectedSP = new HashSet<int>();
            SPLoaded = false;
            Config = _topLevelGroupModel.Config;
            Slg = new SecondLevelGroup
            {
                ParentId = _topLevelGroupModel.Id,
                Id = 0
            };
            // SaveCommand does not exist yet here, which is why the Name setter uses a null check.
            Name = "";
            TopLevelGroupLabel = Config.Settings.TopLevelGroupName;
            ParentGroupName = _topLevelGroupModel.Name;

            //Create a copy of the group model in order to be able to cancel no unsaved changes
            preEditCopyOfGroup = Cloner<SecondLevelGroup>.Clone(Slg);

            // ParentId and Id come from the new Slg, i.e. the parent's id and 0.
            SamplePoints = new SamplePointModels(ParentId, Id, Config, _topLevelGroupModel.IdFormat);

            SPCount = SamplePoints.Count;

            SamplePoints.CollectionChanged += SamplePointsOnCollectionChanged;

            LabelMask = _topLevelGroupModel.IdFormat;
            // False because the snapshot was already taken above, before any handler could change
            // Slg.
            InitialiseHandlers(false);
            OnUpdatePermissions(p);
            SeLocation();
        }

        /// <summary>
        /// Adds a point with an empty label, focuses it by its index as the last item, and notifies
        /// listeners of the unsaved change.
        /// </summary>
        private void AddNewSP()
        {
            SamplePoints.AddNew("");
            Messenger.Default.Send(SamplePoints.Count - 1, MessengerTokens.FocusToSP);
            SPCount += 1;
            SaveCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            ChangeOrderSP.RaiseCanExecuteChanged();
            Messenger.Default.Send("", MessengerTokens.CheckUnsaved);
        }

        /// <summary>
        /// A new group has Id 0, so points can only be added after the group is saved and has a
        /// positive Id.
        /// </summary>
        private bool CanAddSP() => CanCreateSP && Id > 0;

        /// <summary>
        /// Builds a template point with id -1 under this group, using the current profile and label
        /// mask, and sends it to the multi-create dialog together with the group id and the maximum
        /// id length.
        /// </summary>
        private void OnOpenMultiSpDialog()
        {
            var v = new SamplePointViewModel(new SamplePointModel(new SamplePoint(-1, ParentId, Id, Config.SPP.Profile, LabelMask), LabelMask, Config));
            Messenger.Default.Send((Id, string.Empty, topLabelSize, v, Config.SPP), MessengerTokens.OpenMultiSPDialog);
        }

        /// <summary>
        /// When one row of a multi-selection changes a field, the change is re-sent to every other
        /// selected row; the originating row is skipped.
        /// </summary>
        private void OnSPPropagateChanges((int rowId, int groupId, string fieldName, object updatedValue) i)
        {
            if (Id == i.groupId)
            {
                foreach (var id in selectedSP)
                {
                    if (id != i.rowId)
                    {
                        // This sends a three-value tuple, a different message type from the
                        // four-value tuple this handler is registered for, so MvvmLight does not
                        // route it back here.
                        Messenger.Default.Send((id, i.fieldName, i.updatedValue), MessengerTokens.PropagateSPChanges);
                    }
                }
            }
        }

        /// <summary>
        /// Requires exactly one selected point (see CanCloneSP); the first selected point is
        /// copied.
        /// </summary>
        public void OnCloneSP()
        {
            var s = SamplePoints.First(x => x.IsSelected).GetSamplePoint();
            var clone = Cloner<SamplePoint>.Clone(s);
            // A fresh list is built so the copy's property values are separate objects from the
            // original's.
            clone.PropertyList = new List<SamplePointPropertyValue>();

            foreach (var px in s.PropertyList)
            {
                var pxClone = Cloner<SamplePointPropertyValue>.Clone(px);
                // 0 is the id this code uses for unsaved records, as for a new group.
                pxClone.Id = 0;
                clone.PropertyList.Add(pxClone);
            }

            // The copy starts with the label mask instead of the source's label, so it does not
            // duplicate that label.
            clone.Label = LabelMask;
            SPCount += 1;


            SamplePoints.AddClone(clone);
            Messenger.Default.Send(SamplePoints.Count - 1, MessengerTokens.FocusToSP);
            Messenger.Default.Send("", MessengerTokens.CheckUnsaved);
        }

        /// <summary>
        /// Only a single selection can be cloned; zero or two selected points disable the command.
        /// </summary>
        private bool CanCloneSP()
        {
            if (CanCreateSP && SamplePoints.Any())
            {
                return SamplePoints.Count(x => x.IsSelected) == 1;
                
            }
            
            return false;
        }

        /// <summary>
        /// A null collection compares as not greater than one, so the command is disabled instead
        /// of throwing.
        /// </summary>
        private bool CanOrderSp() 
            => SamplePoints?.Count > 1;

        /// <summary>
        /// Creates one point per label from the template, ignoring batches for other groups. For
        /// example three labels raise SPCount by three and add three copies, each with fresh
        /// property values.
        /// </summary>
        private void OnCreateSPBatch((int, List<string>, SamplePointModel) i)
        {
            if (Id == i.Item1)
            {
                SPCount += i.Item2.Count;
                var s = i.Item3.GetSamplePoint();
                
                foreach (var l in i.Item2)
                {
                    var clone = Cloner<SamplePoint>.Clone(s);
                    clone.PropertyList = new List<SamplePointPropertyValue>();

                    foreach (var px in s.PropertyList)
                    {
                        var pxClone = Cloner<SamplePointPropertyValue>.Clone(px);
                        pxClone.Id = 0;
                        clone.PropertyList.Add(pxClone);
                    }

                    clone.Label = l;
                    SamplePoints.AddClone(clone);
                    
                }
                // Every point flagged IsNew is hooked and validated, not only the ones from this
                // batch, so labels typed earlier are rechecked against the new ones.
                foreach (var a in SamplePoints)
                {
                    if (a.IsNew)
                    {
                        a.SamplePointChanged += OnSamplePointChanged;
                        ValidateLabel(a.Value, "Label");
                    }
                }
                // Marks the group as filled so a later load message does not replace the
                // collection.
                SPLoaded = true;

            }
            // These run even when the batch was for another group.
            Messenger.Default.Send("", MessengerTokens.CheckUnsaved);
            SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Matches when the filter is blank or the name contains it ignoring case; for example
        /// "boil" matches "Boiler Room".
        /// </summary>
        public bool FilterNode(string filterSec)
        {
            return string.IsNullOrWhiteSpace(filterSec) || (Name ?? string.Empty).ToUpper().Contains(filterSec.ToUpper());
        }

        /// <summary>
        /// Only the selected group with its collection in step with SPCount reacts; the first point
        /// marked for saving sends CheckUnsaved, re-enables the editor and ends the scan.
        /// </summary>
        private void OnCheckSPToSave()
        {
            if (IsSelected && SamplePoints.Count == SPCount)
            {
                foreach (var s in SamplePoints)
                {
                    if (s.ToSave)
                    {
                        Messenger.Default.Send("", MessengerTokens.CheckUnsaved);
                        EditorEnabled = true;
                        return;
                    }
                }
            }
        }
        

        
        /// <summary>
        /// The editor stays disabled until OnDeleteSPConfirmed receives the answer.
        /// </summary>
        private void OnDeleteSPSelected()
        {
            if (IsSelected)
            {
                EditorEnabled = false;
                Messenger.Default.Send(SamplePoints.Any(x => x.IsSelected), MessengerTokens.DeleteSPConfirm);
            }
        }

        /// <summary>
        /// Acts only for the selected group; the editor is re-enabled whatever the answer.
        /// </summary>
        private void OnDeleteSPConfirmed(bool i)
        {
            if (IsSelected)
            {
                EditorEnabled = true;
                if (i)
                {
                    var persistentSpsToDelete = new List<SamplePoint>();

                    var spsToDelete = SamplePoints.Where(x => x.IsSelected).ToList();

                    // Both current and saved labels are collected, blanks dropped and case
                    // ignored, so other groups can clear duplicate errors on any of them.
                    var managedLabelsToDelete = spsToDelete.SelectMany(e => new[] {e.Label, e.LabelFromDB}).Where(l => !string.IsNullOrWhiteSpace(l)).ToHashSet(StringComparer.OrdinalIgnoreCase);


                    foreach (var sp in spsToDelete)
                    {
                        // Points never saved are only removed locally; stored ones are also sent
                        // for database deletion.
                        if (!sp.IsNew)
                            persistentSpsToDelete.Add(sp.GetSamplePoint());

                        // Unsubscribing before removal keeps the removed point from triggering
                        // validation here.
                        sp.SamplePointChanged -= OnSamplePointChanged;
                        SamplePoints.Remove(sp);
                        SPCount -= 1;
                    }

                    Messenger.Default.Send((Id, persistentSpsToDelete), MessengerTokens.DeleteSPSelectedDB);
                    Messenger.Default.Send((ParentId, managedLabelsToDelete), MessengerTokens.SpWereDeleted);


                    // Remaining points are revalidated, since a removed point may have been the
                    // other half of a duplicate.
                    foreach (var a in SamplePoints)
                    {
                        ValidateLabel(a.Value, "Label");
                    }
                    SaveCommand.RaiseCanExecuteChanged();

                    // With the main window model available, the list of non-empty sites and groups
                    // is rebuilt from its top-level groups.
                    var mainWindow = (MainWindowViewModel) App.ServiceProvider.GetService(typeof(MainWindowViewModel));
                    if (mainWindow != null)
                        Messenger.Default.Send(new NotEmptySitesAndGroupList(mainWindow.TopLevelGroups));
                }
            }
            // These run even when nothing was deleted.
            ChangeOrderSP.RaiseCanExecuteChanged();
            Messenger.Default.Send("", MessengerTokens.CheckUnsaved);
        }

        /// <summary>
        /// Applies a finished load only to the matching group and only once, since SPLoaded blocks
        /// repeats.
        /// </summary>
        private async Task OnLoadSPForGroupCompleteAsync((SamplePointCollection, int) i)
        {
            if (Id == i.Item2 && !SPLoaded)
            {


                // The collection is bound to the UI, so it is changed on the dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var selected = new List<SamplePointViewModel>();

                    // When points are already present the loaded collection is not added; the
                    // existing points are taken out and re-added with their selection cleared.
                    if (SamplePoints.Any())
                    {
                        foreach (var s in SamplePoints)
                        {
                            s.IsSelected = false;
                            selected.Add(s);
                        }
                        SamplePoints.Clear();
                        foreach (var sp in selected)
                        {
                            sp.IsSelected = false;
                            SamplePoints.Add(sp);
                        }
                    }
                    else
                        SamplePoints.AddRange(i.Item1);


                    // Puts SPCount back in step with the collection after the load.
                    SPCount = SamplePoints.Count;
                    SPLoaded = true;
                    ChangeOrderSP.RaiseCanExecuteChanged();

                });
            }

        }

        /// <summary>
        /// Adds the point only when it belongs to this group.
        /// </summary>
        private void OnAddSPForReading(SamplePoint i)
        {
            if (i.ParentSecondLevelGroupId == Id)
                SamplePoints.Add(i);
        }

        /// <summary>
        /// Keeps the set of selected ids in step; messages are not filtered by group, so the set
        /// holds whatever ids were reported.
        /// </summary>
        private void OnSPSelectionChanged((int, bool) i)
        {
            if (i.Item2)
                selectedSP.Add(i.Item1);
            else
                selectedSP.Remove(i.Item1);

            CloneSP.RaiseCanExecuteChanged();
            DeleteSelectedSP.RaiseCanExecuteChanged();

        }

        /// <summary>
        /// With validation errors the save is not sent and a message is built from the shared group
        /// label; otherwise the editor is disabled until HandleSLGSaveResult runs.
        /// </summary>
        private void ExecuteSave()
        {
            if (HasErrors)
            {
                SaveResultMessage = SecondLevelGroupName + " name can't be empty";
                return;
            }

            EditorEnabled = false;
            SaveChanges<SecondLevelGroupModel> s = new SaveChanges<SecondLevelGroupModel>(this);
            Messenger.Default.Send(s);
            // The parent's id is sent as a string to have the parent group saved too.
            Messenger.Default.Send(ParentId.ToString(), MessengerTokens.SaveTopGroup);
            SaveCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged("IsDirtySecondLevelAndSamplePoints");
        }

        /// <summary>
        /// Saving needs unsaved changes, edit permission, an existing collection, no group errors
        /// and every point marked for saving valid; for example two points to save with one invalid
        /// give false.
        /// </summary>
        private bool CanSave()
        {
            bool result = true;

            if (IsDirtySecondLevelAndSamplePoints)
            {
                if (!CanEdit || SamplePoints == null || HasErrors)
                {
                    return false;
                }

                foreach (var s in SamplePoints)
                {
                    if (s.ToSave)
                    {
                        result &= s.IsValid;
                    }
                }

                return result;
            }
            return false;
        }

        /// <summary>
        /// Matches the result to this group by the saved object's Id; the points are given the
        /// current parent and group ids whatever the outcome.
        /// </summary>
        private void HandleSLGSaveResult(SaveChangesResult<SecondLevelGroupModel> result)
        {
            if (result.SavedObject.Id == Slg.Id)
            {
                SamplePoints.SetGroups(ParentId, Id);
                SaveResultMessage = result.ResultMessage;
                // Only a successful save refreshes the snapshot and clears IsDirty; the commands
                // that depend on a positive Id are re-queried, as the group may have just received
                // one.
                if (result.Result == SaveResult.SavedOK)
                {
                    preEditCopyOfGroup = Cloner<SecondLevelGroup>.Clone(Slg);
                    NewSPCommand.RaiseCanExecuteChanged();
                    NewMultiSPCommand.RaiseCanExecuteChanged();
                    CloneSP.RaiseCanExecuteChanged();

                    IsDirty = false;
                }
                EditorEnabled = true;
            }
        }

        private void ExecuteCancel()
        {
            var response = configurationMessage.Prompt(Resources.CancelSPwarrningMessageLabel);
            // Only Yes to the prompt triggers a revert. Any other button leaves the
            // edits in place.
            if (response == PromptResults.Yes)
            {
                RevertChanges();
            }           
        }

        /// <summary>
        /// New points are removed (iterating a copy, as the collection changes), other points are
        /// told to reset, and the list is sorted back by Order.
        /// </summary>
        private void RevertChanges()
        {
            if (SamplePoints.Any())
            {
                foreach (var sp in SamplePoints.ToList())
                {
                    if (sp.IsNew)
                    {
                        sp.SamplePointChanged -= OnSamplePointChanged;
                        SamplePoints.Remove(sp);
                    }
                }
                Messenger.Default.Send("", MessengerTokens.ResetSP);
                SamplePoints.Sort(n => n.Order, true);
            }
            // Slg becomes a copy of the snapshot, so edits after a revert leave the snapshot as saved.
            Slg = Cloner<SecondLevelGroup>.Clone(preEditCopyOfGroup);
            Name = preEditCopyOfGroup.Name;
            IsDirty = false;

            // A group never saved has nothing to revert to, so it asks to be removed.
            if (Id == 0)
            {
                Messenger.Default.Send(this, MessengerTokens.DeleteSecondLevel);
            }
            Messenger.Default.Send("", MessengerTokens.CheckUnsaved);


            SaveCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged("IsDirtySecondLevelAndSamplePoints");
        }


        /// <summary>
        /// NotHandled passes the drag-over decision to the library's default handling while showing
        /// an insert marker.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            dropInfo.NotHandled = true;
            dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
        }

        /// <summary>
        /// Accepts either a list of dragged items or a single point; each point is removed from the
        /// source group's collection and moved into this one, and items that are not sample points
        /// are ignored.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            if (dropInfo != null)
            {
                if (dropInfo.Data is List<object> spList)
                {
                    foreach (var o in spList)
                    {
                        if (o is SamplePointViewModel s)
                        {
                            ((SamplePointModels)dropInfo.DragInfo.SourceCollection).Remove(s);
                            SamplePoints.MoveTo(s);
                        }
                    }
                }
                else if (dropInfo.Data is SamplePointViewModel s)
                {
                    ((SamplePointModels)dropInfo.DragInfo.SourceCollection).Remove(s);
                    SamplePoints.MoveTo(s);
                }
            }
        }

        /// <summary>
        /// Clears on the UI thread; any exception is reported through RecordException and SPLoaded
        /// is reset regardless, so the next load message fills the group again.
        /// </summary>
        public void ClearSamplePoints()
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SamplePoints.Clear();
                });
            }
            catch (Exception ex)
            {
                Messenger.Default.Send(ex, MessengerTokens.RecordException);
            }

            SPLoaded = false;
        }
    }
}
