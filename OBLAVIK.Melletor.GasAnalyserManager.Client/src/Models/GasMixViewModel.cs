/*
 * Edits gas mixes. Each GasMixViewModel wraps one GasMix, exposes its fields and component models
 * for binding, writes each field change into the wrapped mix and sets IsDirty. GasMixModels owns
 * the list, loads mixes from GasAnalyserManagerService and acts on messenger messages. In the edit
 * cycle, EditGasMix opens a mix's editor and tells the list it is editing. SaveMix sends
 * SaveGasMixToDB, and the list saves whichever mix has its editor open and closes it on success.
 * Cancel restores a stored mix from its last backup and sends CancelGasEdit, which drops unsaved
 * new mixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using GalaSoft.MvvmLight.Messaging;
using System.ComponentModel.DataAnnotations;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class GasMixViewModel : ModelBase
    {
        /// <summary>
        /// The name a new mix starts with; setting MixName to it does not mark the mix dirty.
        /// </summary>
        internal const string DefaultNewGasMixName = "New Gas Mix";
        private const string TAB_IDENTIFIER = "GAS_MIXES";
        /// <summary>
        /// AddGas is disabled once a mix holds this many components.
        /// </summary>
        private const int MaxGasCount = 10;

        /// <summary>
        /// The owning list, used to reject a name or bottle serial another listed mix already has;
        /// when null, no uniqueness check is made.
        /// </summary>
        private readonly GasMixModels _gasMixes;

        /// <summary>
        /// True when the mix's own fields or any of its components has unsaved changes.
        /// </summary>
        public bool CheckisDirty
        {
            get
            {
                if (!IsDirty)
                {
                    return Components.Any(x => x.IsDirty);
                }
                return true;
            }
        }

        private bool isDirty;
        public bool IsDirty
        {
            get => isDirty;
            set
            {
                // Taken before Set overwrites the field, so the CheckUnsaved message is sent only
                // on an actual change.
                bool changed = isDirty != value;

                Set(ref isDirty, value);
                // Clearing the flag also clears every component's flag, so CheckisDirty turns
                // false. Components must exist by then; the constructors only set the flag true
                // before Components is created.
                if (!isDirty)
                {
                    foreach (var component in Components)
                    {
                        component.IsDirty = false;
                    }
                }

                if (changed)
                {
                    // Sent after the flags change, so listeners reacting to CheckUnsaved read
                    // the new IsDirty value.
                    Messenger.Default.Send<string>("", MessengerTokens.CheckUnsaved);
                }
            }
        }
        
        private List<GasComponent> gaslist;
        private List<DataAccess.UoM> uomList;
        /// <summary>
        /// The live mix that every setter writes into and that GetGasMix fills with components.
        /// </summary>
        private GasMix GasMix;
        /// <summary>
        /// The snapshot made by BackUp; OnCancel restores fields and components from it.
        /// </summary>
        private GasMix backup_GasMix;
        private List<GasMixComponent> backup_CompList;

        private string mixName;
        public string MixName
        {
            get => mixName;
            set
            {
                // The name is checked against the other mixes with empty not allowed. The value is
                // stored even when invalid, with the error left on the property. The mix turns
                // dirty only on a real change to a name other than the default, and SaveMix is
                // requeried either way.
                if (mixName != value)
                {
                    _ = ValidateGasMixName("MixName", value, false);
                    Set(() => MixName, ref mixName, value);
                    _ = GasMix.MixName = value;
                    if (value != DefaultNewGasMixName)
                    {
                        IsDirty = true;
                    }
                }
                this.SaveMix.RaiseCanExecuteChanged();
            }
        }

        private bool focusName;
        public bool FocusName
        {
            get => focusName;
            set => Set(() => FocusName, ref focusName, value);
        }

        public bool CanClearMessage { get; set; }

        
        private bool editorEnabled;
        public bool EditorEnabled
        {
            get { return editorEnabled; }
            set
            {
                Set(() => EditorEnabled, ref editorEnabled, value);
                // The three command states are requeried on the application dispatcher; with no
                // running Application, nothing is requeried.
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    EditGasMix.RaiseCanExecuteChanged();
                    SaveMix.RaiseCanExecuteChanged();
                    Cancel.RaiseCanExecuteChanged();
                });
            }
        }


        private string bottleSerial;
        public string BottleSerial
        {
            get => bottleSerial;
            set
            {
                // Checked like MixName: duplicates and empty values record an error but are still
                // stored, and any real change marks the mix dirty.
                if (bottleSerial != value)
                {
                    _ = ValidateGasMixSerialNumber("BottleSerial", value, false);
                    Set(() => BottleSerial, ref bottleSerial, value);
                    _ = GasMix.BottleSerial = value;
                    this.IsDirty = true;
                }
                this.SaveMix.RaiseCanExecuteChanged();
            }
        }
        private DateTime? expiryDate;
        public DateTime? ExpiryDate
        {
            get => expiryDate;
            set
            {
                // Unlike the name and serial, every assignment marks the mix dirty, even with the
                // same date.
                Set(() => ExpiryDate, ref expiryDate, value);
                _ = GasMix.ExpiryDate = value;
                IsDirty = true;
            }
        }
        public DateTime StartExpiryDate { get; set; }
        public GasMixComponentModels Components { get; set; }
        private GasMixComponentModel selectedComponent;
        public GasMixComponentModel SelectedComponent
        {
            get => selectedComponent;
            set
            {
                // RemoveGas is requeried because it is enabled only while the selection is in
                // Components.
                Set(() => SelectedComponent, ref selectedComponent, value);
                this.RemoveGas.RaiseCanExecuteChanged();
            }
        }
        
        private string samplePointLabel;
        public string SamplePointLabel
        {
            get => samplePointLabel;
            set
            {
                Set(ref samplePointLabel, value);
                _ = GasMix.SamplePointLabel = value;
                IsDirty = true;
                this.SaveMix.RaiseCanExecuteChanged();
            }
        }

        private string description;
        public string Description
        {
            get => description;
            set 
            {
                Set(ref description, value);
                _ = GasMix.Description = value;
                IsDirty = true;
                this.SaveMix.RaiseCanExecuteChanged();
            }
        }

        private bool enablePump;
        public bool EnablePump
        {
            get => enablePump;
            set
            {
                Set(ref enablePump, value);
                _ = GasMix.RunPump = value;
                IsDirty = true;
                this.SaveMix.RaiseCanExecuteChanged();
            }
        }

        public GasMixViewModel(string label, List<GasComponent> list, GasMixModels gasMixes, List<DataAccess.UoM> uoMs)
        {
            Id = 0;
            _gasMixes = gasMixes;
            // Each mix listens for save-state checks, permission updates and reverts.
            // RevertUnsavedChanges calls OnCancel on every registered mix, not only the one being
            // edited.
            Messenger.Default.Register<string>(this, MessengerTokens.CheckCanSaveMix, i => SaveMix.RaiseCanExecuteChanged());
            Messenger.Default.Register<(Guid userId, List<UserPermission> permissions)>(this, MessengerTokens.UpdatePermissions, i =>
            {
                this.CanEdit = i.permissions.Contains(UserPermission.EditGasMix);
                this.EditGasMix.RaiseCanExecuteChanged();
            });
            Messenger.Default.Register<string>(this, MessengerTokens.RevertUnsavedChanges, i => this.OnCancel());

            backup_CompList = new List<GasMixComponent>();
            // GasMix must exist before MixName and ExpiryDate are set, because their setters write
            // into it.
            GasMix = new GasMix();
            GasMix.Components = new List<GasMixComponent>();
            MixName = label;
            gaslist = list;
            uomList = uoMs;
            ExpiryDate = DateTime.Now;
            StartExpiryDate = DateTime.Now;
            Components = new GasMixComponentModels();
            
            // The backup is taken and then the mix is marked dirty, so a new mix counts as unsaved
            // until it is saved.
            BackUp();
            IsDirty = true;
        }

        public GasMixViewModel(GasMix mix, List<GasComponent> list, GasMixModels gasMixes, List<DataAccess.UoM> uoMs)
        {
            Id = mix.Id;
            _gasMixes = gasMixes;
            Messenger.Default.Register<string>(this, MessengerTokens.CheckCanSaveMix, i => SaveMix.RaiseCanExecuteChanged());
            Messenger.Default.Register<(Guid userId, List<UserPermission> permissions)>(this, MessengerTokens.UpdatePermissions, i =>
            {
                this.CanEdit = i.permissions.Contains(UserPermission.EditGasMix);
                this.EditGasMix.RaiseCanExecuteChanged();
            });
            Messenger.Default.Register<string>(this, MessengerTokens.RevertUnsavedChanges, i => this.OnCancel());

            backup_CompList = new List<GasMixComponent>();

            GasMix = mix;
            MixName = mix.MixName;
            BottleSerial = mix.BottleSerial;
            ExpiryDate = mix.ExpiryDate;
            Description = mix.Description;
            EnablePump = mix.RunPump;
            // The field is written directly, so loading neither raises a change nor writes back
            // into the mix.
            this.samplePointLabel = mix.SamplePointLabel;
            this.StartExpiryDate = DateTime.Now;
            gaslist = list;
            uomList = uoMs;
            Components = new GasMixComponentModels();
            foreach (GasMixComponent c in mix.Components)
            {
                // Cleared because each component's constructor sets Concentration and UoM, which
                // mark it dirty.
                Components.Add(new GasMixComponentModel(c, list, uoMs) { IsDirty = false });
            }

            // BackUp also clears IsDirty, which the setters above raised; the following line
            // clears it again.
            BackUp();
            IsDirty = false;
        }

        #region Commands
        private RelayCommand saveMix;
        public RelayCommand SaveMix => saveMix ?? (saveMix = new RelayCommand(() =>
        {
            OnSaveMix();
        },
        () =>
        {
            return CanSaveMix();
        }));

        private RelayCommand _editGasMixCommand;
        public RelayCommand EditGasMix => _editGasMixCommand ?? (_editGasMixCommand = new RelayCommand(() =>
        {
            OnEditGasMix();
        },
        () =>
        {
            // Enabled only while the editor is closed and the last permission update granted
            // EditGasMix.
            return (!EditorEnabled && CanEdit);
        }));

        private RelayCommand addGas;
        public RelayCommand AddGas => addGas ?? (addGas = new RelayCommand(() =>
        {
            OnAddGas();
        },
        () =>
        {
            return CanAddGas();
        }));

        private RelayCommand removeGas;
        public RelayCommand RemoveGas => removeGas ?? (removeGas = new RelayCommand(() =>
        {
            OnRemoveGas();
        },
        () =>
        {
            // With no selection, or a selection outside Components, removal is disabled.
            return (Components?.Contains(SelectedComponent) ?? false);
        }));

        private RelayCommand cancel;
        public RelayCommand Cancel => cancel ?? (cancel = new RelayCommand(() =>
        {
            OnCancel();
        },
        () =>
        {
            return (EditorEnabled);
        }));
        #endregion Commands

        #region member variables
        public int Id { get; internal set; }


        private string saveMessage;
        public string SaveMessage
        {
            get { return saveMessage; }
            set { Set(ref saveMessage, value); }
        }

        private bool canEdit;
        public bool CanEdit
        {
            get => canEdit;
            set => this.Set(ref this.canEdit, value);
        }

        public int IdIdentifierMaxLength => 12;

        #endregion member variables

        #region methods

        /// <summary>
        /// Rebuilds the mix's component list from the current models on each call and stamps each
        /// with the mix Id. It returns the live GasMix, not a copy.
        /// </summary>
        public GasMix GetGasMix()
        {
            GasMix.Components.Clear();
            foreach (GasMixComponentModel c in Components)
            {
                c.GasMixId = GasMix.Id;
                GasMix.Components.Add(c.GetGasComponent());
            }
            return GasMix;
        }

        private void OnSaveMix()
        {
            if (CanSaveMix())
            {
                // The list saves whichever mix has EditorEnabled set, which is this one while its
                // editor is open.
                Messenger.Default.Send<string>("", MessengerTokens.SaveGasMixToDB);
            }

            this.AddGas.RaiseCanExecuteChanged();
        }

        private void OnEditGasMix()
        {
            EditorEnabled = true;
            SaveMessage = String.Empty;
            // GasMixModels sets IsEditing from this message.
            Messenger.Default.Send<bool>(true, MessengerTokens.EditGasMix);
        }

        /// <summary>
        /// Requires an open editor and no errors, and a stored mix (Id 1 or more) must have
        /// changes. Any gas used twice, compared by Id, blocks saving and sets a message such as
        /// "CO2 has been specified more than once." Otherwise the message is cleared unless
        /// CanClearMessage is true. Saving then needs a non-blank name and serial, at least one
        /// component, and every component valid. This runs as the SaveMix can-execute check, so
        /// requeries can rewrite SaveMessage.
        /// </summary>
        private bool CanSaveMix()
        {
            if (EditorEnabled && !HasErrors)
            {
                if (Id >= 1 && !CheckisDirty)
                {
                    return false;
                }

                foreach (var gas in Components)
                {
                    // Each component is counted among all components, itself included, so a count
                    // above 1 means another component uses the same gas.
                    if (Components.Count(g => gas.Gas.Id == g.Gas.Id) > 1)
                    {
                        SaveMessage = gas.Gas.Name + " has been specified more than once.";
                        return false;
                    }
                }

                if (!CanClearMessage)
                {
                    SaveMessage = String.Empty;
                }

                if (!string.IsNullOrWhiteSpace(MixName) && !string.IsNullOrWhiteSpace(BottleSerial) && Components.Any())
                {
                    return Components.All(x => x.IsValid);
                }

                return false;
            }
            return false;
        }

        private void OnAddGas()
        {
            IsDirty = true;
            // The component is built with the first gas and then switched to the second, so
            // gaslist must hold at least two entries.
            Components.Add(new GasMixComponentModel(gaslist, uomList) { Gas = gaslist[1] });
            SaveMix.RaiseCanExecuteChanged();
            AddGas.RaiseCanExecuteChanged();
        }

        private bool CanAddGas()
        {
            return Components != null && Components.Count < MaxGasCount;
        }

        private void OnRemoveGas()
        {
            // The mix is marked dirty even when nothing is selected.
            IsDirty = true;
            if (SelectedComponent != null)
            {
                _ = Components.Remove(SelectedComponent);
            }
            SaveMix.RaiseCanExecuteChanged();
            AddGas.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// For a stored mix, every field is restored through its setter, which validates it and
        /// marks it dirty. Components are rebuilt from clones of the backup so that later edits
        /// leave the backup unchanged. A new mix (Id 0) is left as is; GasMixModels removes it on
        /// CancelGasEdit. Clearing IsDirty last resets the flags the restores raised.
        /// </summary>
        private void OnCancel()
        {
            if (Id > 0)
            {
                MixName = backup_GasMix.MixName;
                BottleSerial = backup_GasMix.BottleSerial;
                ExpiryDate = backup_GasMix.ExpiryDate;
                Description = backup_GasMix.Description;
                EnablePump = backup_GasMix.RunPump;
                SamplePointLabel = backup_GasMix.SamplePointLabel;
                Components.Clear();
                foreach (GasMixComponent bu in backup_GasMix.Components)
                {
                    GasMixComponent gc = Cloner<GasMixComponent>.Clone(bu);
                    Components.Add(new GasMixComponentModel(gc, gaslist, uomList) { IsDirty = false });
                }
            }
            IsDirty = false;
            EditorEnabled = false;
            this.SaveMix.RaiseCanExecuteChanged();
            this.Cancel.RaiseCanExecuteChanged();
            this.AddGas.RaiseCanExecuteChanged();
            Messenger.Default.Send<string>(String.Empty, MessengerTokens.CancelGasEdit);
        }

        /// <summary>
        /// Called after a create succeeds: the service's Id goes into the mix and every component,
        /// and the new backup makes Cancel return to the saved state.
        /// </summary>
        public void SetNewId(int res)
        {
            Id = res;
            GasMix.Id = res;
            foreach (GasMixComponentModel c in Components)
            {
                c.GasMixId = res;
            }
            BackUp();
        }

        /// <summary>
        /// The backup's components are taken from the models rather than GasMix.Components, which
        /// only GetGasMix refreshes. Each model's BackUp also clears that component's dirty flag.
        /// </summary>
        public void BackUp()
        {
            IsDirty = false;
            backup_GasMix = Cloner<GasMix>.Clone(GasMix);
            backup_GasMix.Components.Clear();
            foreach (GasMixComponentModel c in Components)
            {
                backup_GasMix.Components.Add(c.BackUp());
            }
        }

        /// <summary>
        /// Names are compared trimmed, Unicode-normalized and case-insensitively against every mix
        /// in the owning list; for example " Mix A" clashes with "mix a". An empty value passes
        /// only when allowEmpty is true, and a previous error is always cleared first.
        /// </summary>
        public bool ValidateGasMixName(string propertyName, string value, bool allowEmpty = true)
        {
            RemoveError(propertyName);

            bool res = true;

            if (!string.IsNullOrEmpty(value))
            {
                if (_gasMixes != null && _gasMixes.Any(g => string.Equals(g.MixName?.Trim().Normalize(), value?.Trim().Normalize(), StringComparison.OrdinalIgnoreCase)))
                {
                    AddError(propertyName, Resources.GasMixNameAlreadyExistError);
                    res = false;
                }
                else
                {
                    RemoveError(propertyName);
                    res = true;
                }
            }
            else if (allowEmpty)
            {
                RemoveError(propertyName);
                res = true;
            }
            else
            {
                AddError(propertyName, Resources.GasMixNameIsEmptyError);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Same rules as the name check, applied to bottle serials with the serial error messages.
        /// </summary>
        public bool ValidateGasMixSerialNumber(string propertyName, string value, bool allowEmpty = true)
        {
            RemoveError(propertyName);

            bool res = true;

            if (!string.IsNullOrEmpty(value))
            {
                if (_gasMixes != null && _gasMixes.Any(g => string.Equals(g.BottleSerial?.Trim().Normalize(), value?.Trim().Normalize(), StringComparison.OrdinalIgnoreCase)))
                {
                    AddError(propertyName, Resources.BottleSerialAlreadyExistError);
                    res = false;
                }
                else
                {
                    RemoveError(propertyName);
                    res = true;
                }
            }
            else if (allowEmpty)
            {
                RemoveError(propertyName);
                res = true;
            }
            else
            {
                AddError(propertyName, Resources.BottleSerialIsEmptyError);
                res = false;
            }

            return res;
        }

        #endregion methods
    }

    /// <summary>
    /// All mixes shown in the tab; CheckIsDirty is true if any mix or component has unsaved
    /// changes. They are the service's: the mix being edited is saved, and the selected one
    /// deleted, when their messages come; while one is edited the list is locked.
    /// </summary>
    public class GasMixModels : System.Collections.ObjectModel.ObservableCollection<GasMixViewModel>
    {
        /// <summary>
        /// The service used to load, create, update and delete mixes.
        /// </summary>
        private readonly GasAnalyserManagerService gam;
        /// <summary>
        /// Empty until LoadAsync fills it; new mixes and their components offer these gases.
        /// </summary>
        private List<GasComponent> gases = new List<GasComponent>();
        private List<DataAccess.UoM> uoms;
        private GasMixViewModel selected;
        private bool isEditing;
        /// <summary>
        /// The permission from the latest UpdatePermissions message, given to each mix created
        /// afterwards.
        /// </summary>
        private bool canEdit;

        public GasMixModels(GasAnalyserManagerService service)
        {
            gam = service;
            // Saves the first mix whose editor is open.
            Messenger.Default.Register<string>(this, MessengerTokens.SaveGasMixToDB, async i => await OnSaveGasMix(this.FirstOrDefault(m => m.EditorEnabled)));
            Messenger.Default.Register<bool>(this, MessengerTokens.EditGasMix, i => IsEditing = i);
            Messenger.Default.Register<string>(this, MessengerTokens.CancelGasEdit, i => OnCancelEdit());
            // Deletes whichever mix is selected when the confirmation arrives.
            Messenger.Default.Register<string>(this, MessengerTokens.DeleteGasMixConfirmed, async i => await DeleteAsync(Selected));
            // The mixes loaded later take the permission the signed-in user was given.
            Messenger.Default.Register<(Guid userId, List<UserPermission> permissions)>(this, MessengerTokens.UpdatePermissions, i => canEdit = i.permissions.Contains(UserPermission.EditGasMix));
        }

        public GasMixViewModel Selected
        {
            get => selected;
            set { selected = value; OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected))); }
        }

        public bool IsEditing
        {
            get => isEditing;
            set { isEditing = value; OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(IsEditing))); }
        }

        /// <summary>
        /// Each read builds a new command. It adds a mix with the default name, selects it and
        /// opens its editor, which also sets IsEditing through the EditGasMix message.
        /// </summary>
        public RelayCommand NewMix => new RelayCommand(() =>
        {
            Add(new GasMixViewModel(GasMixViewModel.DefaultNewGasMixName, gases, this, uoms) { CanEdit = canEdit });
            Selected = this.Last();
            Selected.EditGasMix.Execute(null);
        });

        /// <summary>Asks to confirm the delete of the selected mix (a new one goes at once).</summary>
        public RelayCommand DeleteMix => new RelayCommand(() => Messenger.Default.Send(Selected?.Id ?? 0, MessengerTokens.DeleteGasMixConfirm));

        /// <summary>Loads the mixes, the gases they can hold and their units from the service.</summary>
        public async Task LoadAsync()
        {
            var (mixes, components, units) = await gam.GetGasMixesAsync();
            // A null gas list becomes empty and null mixes load none; units are stored as
            // returned.
            gases = components ?? new List<GasComponent>();
            uoms = units;
            // Every existing mix is replaced, including any unsaved one.
            Clear();
            foreach (var mix in mixes ?? new List<GasMix>())
            {
                Add(new GasMixViewModel(mix, gases, this, uoms) { CanEdit = canEdit });
            }
        }

        /// <summary>Creates or updates a mix; a new one takes the service's Id.</summary>
        public async Task<RequestResult> SaveAsync(GasMixViewModel mix)
        {
            var gasMix = mix.GetGasMix();
            // A mix with Id 0 is created, and any other is updated. A negative Value means
            // failure: the service's message is shown on the mix and its dirty state is kept.
            var result = mix.Id == 0 ? await gam.CreateGasMixAsync(gasMix) : await gam.UpdateGasMixAsync(gasMix);
            if (result.Value < 0)
            {
                mix.SaveMessage = result.Message;
                return result;
            }

            // On success a new mix takes the returned Value as its Id; an existing one just takes
            // a new backup.
            if (mix.Id == 0)
            {
                mix.SetNewId(result.Value);
            }
            else
            {
                mix.BackUp();
            }

            return result;
        }

        private async Task OnSaveGasMix(GasMixViewModel mix)
        {
            // The editor stays open when the save fails, so the user can correct the mix.
            if ((await SaveAsync(mix)).Value >= 0)
            {
                mix.EditorEnabled = false;
                IsEditing = false;
            }
        }

        /// <summary>Deletes a mix from the service (a new one only from the list).</summary>
        public async Task<RequestResult> DeleteAsync(GasMixViewModel mix)
        {
            var result = mix == null || mix.Id == 0 ? new RequestResult() : await gam.DeleteGasMixAsync(mix.GetGasMix());
            // The mix leaves the list only when the result's Value is not negative.
            if (mix != null && result.Value >= 0)
            {
                Remove(mix);
            }

            return result;
        }

        private void OnCancelEdit()
        {
            // A new mix that is cancelled is dropped.
            foreach (var mix in this.Where(m => m.Id == 0).ToList())
            {
                Remove(mix);
            }

            IsEditing = false;
        }

        /// <summary>
        /// Each call rebuilds every mix's component list through GetGasMix.
        /// </summary>
        public List<GasMix> GetGasMixes() => this.Select(x => x.GetGasMix()).ToList();
        public bool CheckIsDirty
        {
            get
            {
                return this.Any(x => x.CheckisDirty);
            }
        }
    }
}
