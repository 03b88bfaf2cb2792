/*
 * Manages an editable list of technicians: it loads the list from a service, lets the user add,
 * reorder and delete rows locally, and writes the changes back on save. Permissions arrive through
 * the messenger and are combined with UI-state flags in the Can* setters, which every command
 * predicate reads. FillTechnicianList hooks collection and row change events, so duplicate names,
 * the PIN requirement and command states are recomputed as rows change. ExecuteSave first replays
 * other users' technician activities newer than LastSyncTime, then sends creates, updates and
 * queued deletes. Cancel drops the list and reloads it from the service.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    using Data;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
    using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
    using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
    using System.ComponentModel;
    using System.Threading.Tasks;
    using System.Globalization;

    public class TechnicianEditorViewModel : ViewModelBase
    {
        private const string TAB_IDENTIFIER = "TECHNICIANS";
        /// <summary>
        /// CanCreateNew returns false once the list holds this many rows, so a list of 12 disables
        /// New.
        /// </summary>
        private const int MaxTechnicianSupported = 12;

        private GasAnalyserManagerService gam;
        private ConnectedInstrumentsService connectedInstrumentsService;
        private IMessageBox messageBox;
        /// <summary>
        /// Lower bound for replay: SyncTechnician ignores any activity whose Timestamp is not later
        /// than this, and it is reset to the local clock after a load and after each online save.
        /// </summary>
        public DateTime LastSyncTime { get; set; }

        private Guid currentUser;
        public Guid CurrentUser
        {
            get { return currentUser; }
            set { Set(ref currentUser, value); }
        }

        public RelayCommand<Window> UploadCommand { get; set; }

        private TechnicianList technicianList;
        
        public TechnicianList TechnicianList
        {
            get { return technicianList; }
            set { Set(ref technicianList, value); }
        }

        /// <summary>
        /// Rows removed by DeleteTechnician, kept until a save sends a delete for each one that has
        /// a nonzero Id; null until the first delete, cleared by a fully successful save or by
        /// cancel.
        /// </summary>
        private List<TechnicianViewModel> existingTechsToDelete;

        private bool isEditingEnabled;
        public bool IsEditingEnabled
        {
            get { return isEditingEnabled; }
            set
            {
                // Save, Cancel, Edit and reorder all test IsEditingEnabled in their predicates, so
                // each is asked to re-query after the change.
                Set(ref isEditingEnabled, value);
                SaveCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
                EditCommand.RaiseCanExecuteChanged();
                ChangeOrderTechnicianCommand.RaiseCanExecuteChanged();
            }
        }

        public bool CheckIsDirty
        {
            // False while no list is loaded, for example between a cancel and the reload that
            // follows it.
            get
            {
                if (TechnicianList != null)
                {
                    return TechnicianList.Any(x => x.IsDirty);
                }

                return false;
            }
        }

        private string saveResultMessage;

        public string SaveResultMessage
        {
            get { return saveResultMessage; }
            set { Set(ref saveResultMessage, value); }
        }

        private bool createPermission;
        private bool canCreate;
        public bool CanCreate
        {
            get { return canCreate; }
            set
            {
                // The stored value is the request ANDed with the permission: CanCreate = true with
                // createPermission false stores false, so the permission field has to be set
                // before this setter runs.
                Set(ref canCreate, value && createPermission);
                NewCommand.RaiseCanExecuteChanged();
            }
        }

        private bool deletePermission;
        /// <summary>
        /// canDelete has no property, so each assignment to it is followed by an explicit
        /// DeleteCommand.RaiseCanExecuteChanged.
        /// </summary>
        private bool canDelete;

        private bool editPermission;
        private bool canEdit;
        public bool CanEdit
        {
            get { return canEdit; }
            set
            {
                Set(ref canEdit, value && editPermission);
                EditCommand.RaiseCanExecuteChanged();
            }
        }

        private bool uploadPermission;
        private bool canUpload;
        public bool CanUpload
        {
            get { return canUpload; }
            // This setter raises nothing; UploadCommand is refreshed separately by Initialise,
            // save and cancel.
            set { Set(ref canUpload, value && uploadPermission); }
        }
        
        /// <summary>
        /// True when any row has a non-empty PIN; CanSave copies it onto every row as MustHavePin
        /// before it reads IsValid.
        /// </summary>
        private bool mustHavePin;

        /// <summary>
        /// An empty permission list turns every capability off; otherwise each permission field is
        /// set first and the Can* setters then combine it with true, so an ungranted permission
        /// still leaves its capability false.
        /// </summary>
        private void OnUpdatePermissions((Guid user, List<UserPermission> permissions) i)
        {
            CurrentUser = i.user;
            if (i.permissions.Any())
            {
                createPermission = i.permissions.Contains(UserPermission.CreateTech);
                deletePermission = i.permissions.Contains(UserPermission.DeleteTech);
                editPermission = i.permissions.Contains(UserPermission.EditTech);
                uploadPermission = i.permissions.Contains(UserPermission.UploadToInstrument);

                CanCreate = true;
                CanEdit = true;
                // Deletion is enabled only while there are rows to delete, and upload only once a
                // list is loaded.
                canDelete = TechnicianList != null && TechnicianList.Any();
                DeleteCommand.RaiseCanExecuteChanged();
                CanUpload = TechnicianList != null;
            }
            else
            {
                CanCreate = false;
                canDelete = false;
                DeleteCommand.RaiseCanExecuteChanged();
                CanEdit = false;
                CanUpload = false;
            }
        }
        
        /// <summary>
        /// Builds a one-row placeholder list with no service, no messenger registration and no
        /// change handlers attached.
        /// </summary>
        public TechnicianEditorViewModel()
        {
            TechnicianList = new TechnicianList();
            TechnicianList.Add(new TechnicianViewModel() { TechId = "init", Name = "test Name", Language = System.Globalization.CultureInfo.CurrentCulture.Name });
        }

        /// <summary>
        /// Added rows get OnTechnicianChanged and removed rows lose it, so edits inside rows drive
        /// validation; Move and other actions skip both branches and only refresh the PIN flag and
        /// commands.
        /// </summary>
        private void TechnicianListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (TechnicianViewModel tech in e.NewItems)
                {
                    tech.PropertyChanged += OnTechnicianChanged;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (TechnicianViewModel tech in e.OldItems)
                {
                    tech.PropertyChanged -= OnTechnicianChanged;
                }
            }

            // An added or removed row may carry the only PIN, so the PIN requirement is recomputed
            // on every collection change.
            UpdateMustHavePin();
            EditCommand.RaiseCanExecuteChanged();
            ChangeOrderTechnicianCommand.RaiseCanExecuteChanged();
        }

        private void OnTechnicianChanged(object sender, PropertyChangedEventArgs e)
        {
            // New and Delete depend on row contents and selection, so any row property change
            // re-queries them.
            NewCommand.RaiseCanExecuteChanged();
            DeleteCommand.RaiseCanExecuteChanged();

            // Name checks, the PIN flag and Save are refreshed only for properties the row reports
            // as needing validation.
            if (sender is TechnicianViewModel t && t.ShouldValidate(e.PropertyName))
            {
                if (e.PropertyName == "Name")
                {
                    // A name is a duplicate when more than one row has it, including this row.
                    // Only the row that changed is flagged; a row whose name is no longer shared
                    // loses its flag.
                    bool hasDup = TechnicianList.Count(x => x.Name == t.Name) > 1;
                    // Example: rows "Ann" and "Bob"; renaming Bob to "Ann" gives a count of 2, so
                    // the renamed row gets the error, while the first "Ann" row is not flagged by
                    // this step.
                    t.UpdateExternalErrors(e.PropertyName, Resources.CannotTechnicianNameNotUniqueMessage, hasDup);
                    foreach (var other in TechnicianList.Where(x => TechnicianList.Count(y => y.Name == x.Name) == 1))
                    {
                        other.UpdateExternalErrors(e.PropertyName, Resources.CannotTechnicianNameNotUniqueMessage, false);
                    }
                }
                UpdateMustHavePin();
                SaveCommand.RaiseCanExecuteChanged();
            }

            // Reordering needs exactly one selected row, so any selection change re-queries it.
            if (e.PropertyName == "IsSelected")
            {
                ChangeOrderTechnicianCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// A non-null techIdForSkipping leaves the row with that TechId out of the check; with null
        /// every row counts.
        /// </summary>
        private void UpdateMustHavePin(string techIdForSkipping = null)
        {
            mustHavePin = techIdForSkipping != null ?
                TechnicianList.Any(x => x.TechId != techIdForSkipping && !string.IsNullOrEmpty(x.TechPin))
                : TechnicianList.Any(x => !string.IsNullOrEmpty(x.TechPin));
        }

        /// <summary>
        /// The list stays null after construction; Initialise must run before the list-dependent
        /// members are used.
        /// </summary>
        public TechnicianEditorViewModel(GasAnalyserManagerService service, IMessageBox msgs, ConnectedInstrumentsService cis)
        {
            gam = service;
            messageBox = msgs;
            connectedInstrumentsService = cis;

            // Upload sends the list and the window together as a tuple under the UploadTech token;
            // it is enabled only with upload capability, no communications task running and at
            // least one connected instrument.
            UploadCommand = new RelayCommand<Window>(w => Messenger.Default.Send((TechnicianList, w), MessengerTokens.UploadTech), i => CanUpload && !connectedInstrumentsService.IsCommunicationsTaskRunning && connectedInstrumentsService.ConnectedInstruments.Count() > 0);

            
            // Registered with this instance as recipient; the permission tuple is handled by
            // OnUpdatePermissions.
            Messenger.Default.Register<(Guid, List<UserPermission>)>(this, MessengerTokens.UpdatePermissions, i => OnUpdatePermissions(i));
            // The string payload is ignored: a revert request runs the same path as the Cancel
            // command.
            Messenger.Default.Register<string>(this, MessengerTokens.RevertUnsavedChanges, i => ExecuteCancel());
        }

        private RelayCommand _saveCommand;
        public RelayCommand SaveCommand
        {
            get
            {
                // Commands are created on first access, so setters such as IsEditingEnabled can
                // raise on them before any binding has read them.
                return _saveCommand ??
                       (_saveCommand = new RelayCommand(() => ExecuteSave(), () => CanSave()));
            }
        }

        private RelayCommand _cancelCommand;
        public RelayCommand CancelCommand
        {
            get
            {
                return _cancelCommand ??
                       (_cancelCommand = new RelayCommand(() => ExecuteCancel(), () => IsEditingEnabled));
            }
        }

        private RelayCommand newCommand;
        public RelayCommand NewCommand
        {
            get
            {
                return newCommand ??
                       (newCommand = new RelayCommand(() =>
                       {
                           // Adding a row enters editing mode, so Save, Cancel, Edit and New must
                           // all re-query.
                           CreateNewTechnician();
                           SaveCommand.RaiseCanExecuteChanged();
                           CancelCommand.RaiseCanExecuteChanged();
                           EditCommand.RaiseCanExecuteChanged();
                           NewCommand.RaiseCanExecuteChanged();

                           // The empty string carries nothing; the CheckUnsaved token alone tells
                           // listeners to recheck for unsaved changes.
                           Messenger.Default.Send<string>("", MessengerTokens.CheckUnsaved);
                       }, () => CanCreateNew()));
            }
        }

        private RelayCommand editCommand;
        public RelayCommand EditCommand
        {
            get
            {
                return editCommand ??
                       (editCommand = new RelayCommand(() =>
                       {
                           IsEditingEnabled = true;
                           CanEdit = false;

                           // This only sets the flag; Delete still needs deletePermission and a
                           // selected row.
                           canDelete = true;
                           DeleteCommand.RaiseCanExecuteChanged();

                           Messenger.Default.Send<string>("", MessengerTokens.CheckUnsaved);

                       }, () => CanExecuteEdit()));
            }
        }

        private RelayCommand deleteCommand;
        public RelayCommand DeleteCommand
        {
            get
            {
                return deleteCommand ??
                       (deleteCommand = new RelayCommand(() =>
                       {
                           // The default result is No, so dismissing the prompt or pressing Enter
                           // does not delete.
                           var res = MessageBox.Show(Resources.DeleteTechniciansMessage, Resources.DeleteTechniciansTitleLabel, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

                           if (res == MessageBoxResult.Yes)
                           {
                               DeleteTechnician();
                               Messenger.Default.Send<string>("", MessengerTokens.CheckUnsaved);
                           }
                       }, () => CanDeleteTechnician()));
            }
        }

        private RelayCommand<ChangeOrderOption> changeOrderTechnicianCommand;
        public RelayCommand<ChangeOrderOption> ChangeOrderTechnicianCommand
        {
            get
            {
                return changeOrderTechnicianCommand ??
                       (changeOrderTechnicianCommand = new RelayCommand<ChangeOrderOption>(x => { ChangeOrder(x); Messenger.Default.Send<string>("", MessengerTokens.CheckUnsaved); }, x => CanReorder(x)));
            }
        }

        /// <summary>
        /// Blocks a new row while a dirty row's model still lacks a TechID or Name, so each added
        /// row must be filled before another is added; CanCreate already includes createPermission.
        /// </summary>
        private bool CanCreateNew()
        {
            if (TechnicianList == null)
            {
                return false;
            }

            if (TechnicianList.Count >= MaxTechnicianSupported)
            {
                return false;
            }

            foreach (var tvm in TechnicianList)
            {
                if (tvm.IsDirty)
                {
                    if (tvm.Value.TechID == null || tvm.Value.Name == null)
                    {
                        return false;
                    }
                }
            }

            return CanCreate;
        }

        /// <summary>
        /// Every row gets the current PIN requirement before its IsValid is read; in editing mode
        /// an empty list counts as savable.
        /// </summary>
        private bool CanSave()
        {
            if (!IsEditingEnabled || TechnicianList == null)
            {
                return false;
            }
            
            var ok = true;
            foreach (var technicianViewModel in TechnicianList)
            {
                technicianViewModel.MustHavePin = mustHavePin;
                ok &= technicianViewModel.IsValid;
            }
            return ok;
        }

        /// <summary>
        /// Edit needs at least one row besides the capability flag.
        /// </summary>
        private bool CanExecuteEdit()
        {
            return TechnicianList != null && TechnicianList.Any() && CanEdit;
        }

        /// <summary>
        /// Example: three rows with index 2 selected: Up and Top are allowed because 2 &gt; 0, Down
        /// and Bottom are not because 2 is not below 2.
        /// </summary>
        private bool CanReorder(ChangeOrderOption option)
        {
            if (!IsEditingEnabled || TechnicianList == null)
            {
                return false;
            }

            int selectedCount = TechnicianList.Count(x => x.IsSelected);
            if (selectedCount != 1)
            {
                return false;
            }

            // FirstOrDefault would give 0 with no selection, but the count check above has already
            // required exactly one selected row.
            int currentIdx = TechnicianList.Select((value, index) => new { value, index })
                                           .Where(pair => pair.value.IsSelected)
                                           .Select(pair => pair.index)
                                           .FirstOrDefault();

            if (option == ChangeOrderOption.Up || option == ChangeOrderOption.Top)
            {
                return currentIdx > 0;
            }
                
            return currentIdx < TechnicianList.Count - 1;
        }

        /// <summary>
        /// Works only in editing mode; removed rows are queued rather than deleted, so a cancel
        /// restores them by reloading.
        /// </summary>
        private void DeleteTechnician()
        {
            if (IsEditingEnabled)
            {
                // ToList snapshots the selection so removing rows does not change the sequence
                // being enumerated.
                List<TechnicianViewModel> toDelete = TechnicianList.Where(t => t.IsSelected).ToList();
                foreach (TechnicianViewModel technician in toDelete)
                {
                    technician.PropertyChanged -= OnTechnicianChanged;
                    TechnicianList.Remove(technician);
                }

                if (existingTechsToDelete == null)
                {
                    existingTechsToDelete = new List<TechnicianViewModel>();
                }

                existingTechsToDelete.AddRange(toDelete);

                // Removing rows can bring the count under the limit, so CanCreate is reassigned to
                // re-evaluate New.
                CanCreate = true;
                canDelete = TechnicianList.Any();
                DeleteCommand.RaiseCanExecuteChanged();
            }
        }

        private bool CanDeleteTechnician()
        {
            // With no list the null-conditional gives null, which does not equal true, so the
            // result is false.
            return canDelete && deletePermission && TechnicianList?.Any(x => x.IsSelected) == true;
        }

        /// <summary>
        /// Relies on CanReorder having ensured exactly one selected row and a target inside the
        /// list.
        /// </summary>
        private void ChangeOrder(ChangeOrderOption option)
        {
            Dictionary<ChangeOrderOption, Func<int, int>> direction = new Dictionary<ChangeOrderOption, Func<int, int>>
            {
                {ChangeOrderOption.Up , i => i - 1},
                {ChangeOrderOption.Down, i => i + 1},
                {ChangeOrderOption.Top, i => 0},
                {ChangeOrderOption.Bottom, i => TechnicianList.Count - 1}
            };

            int currentIdx = TechnicianList.Select((value, index) => new { value, index })
                                           .Where(pair => pair.value.IsSelected)
                                           .Select(pair => pair.index)
                                           .FirstOrDefault();

            // Example: four rows, index 1 selected, Bottom maps to 3; rows 1 and 3 exchange
            // TechIds, then the row moves from 1 to 3, and the rows between keep theirs.
            int futureIdx = direction[option](currentIdx);

            // Swap 'Id' to prevent breaking bindings
            var selectedIdContainer = TechnicianList[currentIdx].TechId;
            TechnicianList[currentIdx].TechId = TechnicianList[futureIdx].TechId;
            TechnicianList[futureIdx].TechId = selectedIdContainer;

            // Move raises a Move collection change, which leaves row handlers attached.
            TechnicianList.Move(currentIdx, futureIdx);
        }

        /// <summary>
        /// Applies a technician activity that is newer than LastSyncTime and comes from another
        /// user, or from anyone when syncfromoffline is true.
        /// </summary>
        public void SyncTechnician(DataActivity da, bool syncfromoffline = false)
        {
            if ((CurrentUser != da.User | syncfromoffline ) && da.TargetType == ObjectType.Technician && (LastSyncTime < da.Timestamp))
            {
                switch (da.ActivityTipe)
                {
                    case DataActivityType.Create:
                        // A created technician is appended at the end, not placed in TechID order.
                        var tech = JsonConvert.DeserializeObject<Technician>(da.TargetItem);
                        TechnicianList.Add(new TechnicianViewModel(tech));
                        break;
                    case DataActivityType.Delete:
                        var t = TechnicianList.FirstOrDefault(x => x.Value.Id == da.TargetId);
                        // A missing row, or one with unsaved local edits, is left in place.
                        if (t == null || t.IsDirty) break;
                        TechnicianList.Remove(t);
                        break;
                    case DataActivityType.Update:
                        var tc = JsonConvert.DeserializeObject<Technician>(da.TargetItem);
                        // First throws InvalidOperationException when no row has the target Id.
                        TechnicianList.First(x => x.Value.Id == da.TargetId).SyncValue(tc);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns false without contacting the service for writes when any non-empty row is
        /// invalid, leaving editing mode on; otherwise it sends the changes and returns whether all
        /// requests succeeded.
        /// </summary>
        public async Task<bool> ExecuteSave()
        {
            if (!gam.OfflineMode)
            {
                var Events = await gam.GetDataActivityAsync(
                        LastSyncTime,
                        null,
                        ObjectType.Technician);
                foreach (var da in Events)
                {
                    // The current user's own activities are already reflected in the local rows,
                    // so only other users' ones are replayed.
                    if (da.User != CurrentUser)
                    {
                        SyncTechnician(da);
                    }
                }
                LastSyncTime = System.DateTime.Now;
            }
            bool savedOk = true;
            RequestResult requestResult = null;
            var showmessages = false;
            foreach (var technician in TechnicianList)
            {
                // Empty rows are neither validated here nor saved below.
                if (!technician.IsEmpty && !technician.IsValid)
                {
                    SaveResultMessage = "Please correct errors before saving.";
                    showmessages = true;
                }
            }

            if (showmessages)
            {
                return false;
            }

            foreach (var technicianViewModel in TechnicianList)
            {
                if (!technicianViewModel.IsEmpty && technicianViewModel.IsDirty)
                {
                    // An Id of 0 marks a row never stored; a successful create returns the new Id,
                    // for example 17 becomes Value.Id and the row is clean.
                    if (technicianViewModel.Value.Id == 0)
                    {
                        requestResult = await gam.CreateTechnicianAsync(technicianViewModel.Value);

                        // A zero or negative result is a failure: the row is selected for the
                        // user, and break leaves every later row dirty and unsent.
                        if (requestResult.Value <= 0)
                        {
                            savedOk = false;
                            technicianViewModel.IsSelected = true;
                            break;
                        }

                        technicianViewModel.Value.Id = requestResult.Value;
                        technicianViewModel.IsDirty = false;
                    }
                    else
                    {
                        requestResult = await gam.UpdateTechnicianAsync(technicianViewModel.Value);
                        // A refused update keeps the row dirty and selected, as a failed create does.
                        if (requestResult.Value <= 0)
                        {
                            savedOk = false;
                            technicianViewModel.IsSelected = true;
                            break;
                        }

                        technicianViewModel.IsDirty = false;
                    }
                }
            }

            // Queued deletes are still sent after a failed create or update.
            if (existingTechsToDelete != null)
            {
                foreach (var techtoremove in existingTechsToDelete)
                {
                    // A row with Id 0 was never stored, so no delete request is sent for it.
                    if (!techtoremove.IsEmpty && techtoremove.Value.Id != 0)
                    {
                        requestResult = await gam.DeleteTechnicianAsync(techtoremove.Value.Id);

                        // One failed delete does not stop the rest, but it keeps the whole queue,
                        // so the next save sends every queued delete again.
                        if (requestResult.Value <= 0)
                        {
                            savedOk = false;
                        }
                    }
                }

                if (savedOk)
                {
                    existingTechsToDelete.Clear();
                }
            }
            
            // On failure this shows the message of the last request made. That may come from a
            // delete rather than from the failing create or update.
            SaveResultMessage = savedOk ? "Saved successfully" : requestResult.Message;

            // On failure editing stays on, so the user can correct and retry with the same state.
            if (savedOk)
            {
                CanEdit = true;
                canDelete = false;
                DeleteCommand.RaiseCanExecuteChanged();
                UploadCommand.RaiseCanExecuteChanged();
                IsEditingEnabled = false;
            }

            SaveCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            EditCommand.RaiseCanExecuteChanged();
            NewCommand.RaiseCanExecuteChanged();

            return savedOk;
        }

        /// <summary>
        /// Discards queued deletions and all local edits, detaches every handler from the old list
        /// and its rows, and reloads from the service.
        /// </summary>
        private void ExecuteCancel()
        {
            if (existingTechsToDelete != null)
            {
                existingTechsToDelete.Clear();
            }

            IsEditingEnabled = false;
            CanEdit = true;
            canDelete = false;
            DeleteCommand.RaiseCanExecuteChanged();
            UploadCommand.RaiseCanExecuteChanged();

            if (TechnicianList != null)
            {
                TechnicianList.CollectionChanged -= TechnicianListChanged;
                foreach (var technicianViewModel in TechnicianList)
                {
                    technicianViewModel.PropertyChanged -= OnTechnicianChanged;
                }
            }

            // FillTechnicianList loads only when the list is null, so clearing it here forces the
            // reload.
            TechnicianList = null;

            // The returned task is not awaited, so the list stays null until the service answers
            // while the commands below re-query.
            Initialise();

            SaveCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            EditCommand.RaiseCanExecuteChanged();
            NewCommand.RaiseCanExecuteChanged();

            Messenger.Default.Send<string>("", MessengerTokens.CheckUnsaved);
        }

        /// <summary>
        /// An async void method, so callers continue before a pending load finishes.
        /// </summary>
        internal async void CreateNewTechnician()
        {
            if (TechnicianList == null)
            {
                await Initialise();
            }

            // Example: Ids 1, 2 and 5 give 6; an empty list gives 1 through DefaultIfEmpty(0).
            var newId = TechnicianList.Select(x => x.Value.Id).DefaultIfEmpty(0).Max() + 1;
            Func<string, int> safeStrToInt = str => { int i = 0; if (!int.TryParse(str, out i)) { i = 0; } return i; };
            if (TechnicianList.Any(x => x.TechId == $"{newId}"))
            {
                // When that TechId is taken, the highest numeric TechId plus one is used, with
                // non-numeric ones counting as 0: "3", "6" and "X" give 7.
                newId = TechnicianList.Select(x => safeStrToInt(x.TechId)).DefaultIfEmpty(0).Max() + 1;
            }

            var newTechnician = new TechnicianViewModel
            {
                Language = System.Globalization.CultureInfo.CurrentCulture.Name,
                IsSelected = true,
                TechId = $"{newId}"
            };

            TechnicianList.Add(newTechnician);

            IsEditingEnabled = true;
            CanEdit = false;

            canDelete = true;
            DeleteCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The list is loaded before permissions are applied because OnUpdatePermissions derives
        /// delete and upload capability from it.
        /// </summary>
        internal async Task Initialise(Guid user, List<UserPermission> p)
        {
            CurrentUser = user;
            await FillTechnicianList();
            OnUpdatePermissions((user, p));

            SaveCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            EditCommand.RaiseCanExecuteChanged();
            UploadCommand.RaiseCanExecuteChanged();
            NewCommand.RaiseCanExecuteChanged();
            SaveResultMessage = string.Empty;
        }

        /// <summary>
        /// Does nothing when a list exists; otherwise loads technicians ordered by TechID.
        /// </summary>
        private async Task FillTechnicianList()
        {
            if (TechnicianList == null)
            {
                var techs = (await gam.GetTechniciansAsync()).OrderBy(x => x.TechID);
                // Activities up to the load are in the list: a save replays only later ones.
                LastSyncTime = DateTime.Now;
                TechnicianList = new TechnicianList();
                // The handler is attached before the rows are added, so each added row is hooked
                // to OnTechnicianChanged through the Add branch.
                TechnicianList.CollectionChanged += TechnicianListChanged;
                foreach (var technician in techs)
                {
                    TechnicianList.Add(new TechnicianViewModel(technician));
                }
            }
        }

        /// <summary>
        /// Reloads the list when it is null without touching permissions; cancel and
        /// CreateNewTechnician use this overload.
        /// </summary>
        internal async Task Initialise()
        {
            await FillTechnicianList();

            SaveCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            EditCommand.RaiseCanExecuteChanged();
            UploadCommand.RaiseCanExecuteChanged();
            NewCommand.RaiseCanExecuteChanged();
            SaveResultMessage = string.Empty;
        }
    }
}
