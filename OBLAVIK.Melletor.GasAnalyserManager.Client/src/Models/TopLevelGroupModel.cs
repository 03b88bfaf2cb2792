/*
 * Wraps one stored site (a TopLevelGroup) for the WPF tree and editor. It copies the site's fields
 * into bindable properties whose setters write straight back into the wrapped object, validate,
 * mark the model dirty and refresh command states. Its second-level groups and site questions are
 * held as child model collections: SetToplevel rebuilds them from the wrapped object, and
 * GetTopLevelGroup folds them back into it. Editing follows a cycle: selection or OnEditLevel
 * snapshots the object into tlg_backup, edits mark IsDirty, and save or cancel either sends a
 * confirmation message or restores the snapshot. Most coordination with other sites and view
 * models runs through MvvmLight Messenger tokens registered in the constructor, so a single
 * message can reach every site instance at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using GongSolutions.Wpf.DragDrop;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    /// <summary>
    /// Wrapper around TopLevelGroup
    /// </summary>
    public class TopLevelGroupModel : ModelBase
    {
        private const int NotSavedId = 0; //When deleting a temporary element Id will be a 0
        /// <summary>
        /// Written through IsDirty, whose setter also announces the change; each field setter from
        /// Name to Longitude sets it on every write, including the writes made by SetToplevel.
        /// </summary>
        private bool isDirty;
        /// <summary>
        /// Follows the EditTLG permission. OnEditLevel clears it, save or cancel sets it again, and
        /// CanEditLevel reads it for the EditLevel command.
        /// </summary>
        private bool canEdit;
        /// <summary>
        /// The last permission list received, kept so that groups rebuilt by SetToplevel after
        /// sign-in get the same permissions; null until OnUpdatePermissions runs.
        /// </summary>
        private List<UserPermission> permissions;


        /// <summary>
        ///     Provide a way to evaluate at getter time if any of the models has been modified.
        /// </summary>
        public bool CheckIsDirty
        {
            // True when this site's own flag is set or any direct child group reports dirty
            // through its own CheckIsDirty. Questions are not inspected here, though adding or
            // removing one sets IsDirty.
            get
            {
                // Check and see if I am dirty.

                if (IsDirty)
                {
                    return true;
                }

                // Check and see if any of the level 1 child are dirty.

                return Groups.Any(x => x.CheckIsDirty);
            }
        }

        /// <summary>
        ///     If the model changes we want to update the validation status of the enclosing model
        /// </summary>
        public bool IsDirty
        {
            get => isDirty;
            set
            {
                // Announces on CheckUnsaved only when the value actually flips, so repeated writes
                // of the same value send no message.
                if (isDirty != value) Messenger.Default.Send(string.Empty, MessengerTokens.CheckUnsaved);
                Set(ref isDirty, value);
            }
        }

        /// <summary>
        ///     If the model changes we want to update the validation status of the enclosing model
        /// </summary>
        public bool CanEdit
        {
            get => canEdit;
            set => Set(ref canEdit, value);
        }


        public string IdFormatErrors
        {
            get
            {
                // Pulls the errors stored under the IdFormat key and joins them with a comma and a
                // space, so two messages become one line; returns an empty string when there are
                // none.
                var errors = GetErrors("IdFormat");
                string result = string.Empty;
                if (errors != null)
                    result = string.Join(", ", errors.Cast<string>().Select(n => n.ToString()));
                return result;
            }
        }

        /// <summary>
        /// Only IdFormat errors are exposed here; errors on Name, Address and the other fields are
        /// not included.
        /// </summary>
        public string AllErrors => IdFormatErrors;


        /// <summary>
        /// Supplies the NoID sample point used for IsNOID and the settings limits, and is handed on
        /// to every child group model.
        /// </summary>
        public LevelConfig Config { get; set; }

        #region Model Properties

        /// <summary>
        /// The wrapped stored object. The field setters write into it as edits are made, and
        /// GetTopLevelGroup returns this same instance.
        /// </summary>
        private TopLevelGroup Tlg;

        /// <summary>
        /// Snapshot taken when the site is selected or editing begins; RevertChanges restores from
        /// it, and SyncValue compares against it to tell which fields the user has touched.
        /// </summary>
        private TopLevelGroup tlg_backup;
        public int Id => Tlg.Id;

        public TopLevelGroup TopLevelGroup => Tlg;

        private string _name;

        public string Name
        {
            get => _name;
            set
            {
                // Validation runs only for a real change while editing, with whitespace not
                // allowed, and then checks the name against all sites; the value is stored whether
                // or not validation passes.
                if (_name != value && EditorEnabled) Validate("Name", value, false);

                Tlg.Name = value;
                Set(() => Name, ref _name, value);
                // Keeps the questions panel title in step with the name, e.g. a site named North
                // gets "Questions for North".
                QuestionTitle = "Questions for " + Name;
                DBErrorMessage = "";
                IsDirty = true;
                SaveChangesCommand.RaiseCanExecuteChanged();
                AddQuestion.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// A cash of all labels for each second level group
        /// </summary>
        public Dictionary<int, HashSet<string>> LabelsCash { get; private set; } = null;

        /// <summary>
        /// Only Name has rules: a string check, then the duplicate check, stopping at the first
        /// failure. Any other property name passes.
        /// </summary>
        private bool Validate(string propertyName, string value, bool isWhitespaceAllowed = true)
        {
            if (propertyName.Equals("Name"))
            {
                if (!ValidateString(propertyName, value, isWhitespaceAllowed))
                    return false;
                if (!ValidateDuplicateSites(propertyName, value))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs when editing is switched on, so existing values show their errors at once, and does
        /// nothing while the editor is off. Email and IdFormat are not checked here.
        /// </summary>
        private void ValidateAllFields()
        {
            if (!EditorEnabled) return;

            ValidateString("Name", Name, true);
            ValidateString("Address", Address, true);
            ValidateString("ContactName", ContactName, true);
            ValidateDouble("Longitude", Longitude, true);
            ValidateDouble("Latitude", Latitude, true);
        }

        /// <summary>
        /// Clears the error keys of the editable fields after save or cancel, so a closed editor
        /// shows no stale messages.
        /// </summary>
        private void RemoveAllErrors()
        {
            RemoveError("Name");
            RemoveError("Address");
            RemoveError("ContactName");
            RemoveError("Longitude");
            RemoveError("Latitude");
            RemoveError("Email");
        }


        /// <summary>
        /// Resolves the main window view model from the service provider. It adds the
        /// duplicate-name error and returns false when that view model can't be resolved or any
        /// site's name equals the value ignoring case, e.g. "north" against "North"; otherwise it
        /// returns true.
        /// </summary>
        private bool ValidateDuplicateSites(string propertyName, string value)
        {
            RemoveError(propertyName);
            var errorFound = true;
            var mainWViewModel =
                (MainWindowViewModel) App.ServiceProvider.GetService(typeof(MainWindowViewModel));
            if (mainWViewModel == null || mainWViewModel.TopLevelGroups.Any(t =>
                    t.Name != null && t.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                AddError(propertyName, Properties.Resources.DuplicateSiteNameError);
                errorFound = false;
            }
            else
            {
                RemoveError(propertyName);
            }

            return errorFound;
        }

        /// <summary>
        /// Called at the start of editing; Clone(false) takes the revert snapshot from the current
        /// wrapped object.
        /// </summary>
        private void SyncAfterStartEditValue(TopLevelGroup tlg)
        {
            tlg_backup = tlg.Clone(false);
        }
        
        /// <summary>
        /// Merges a fresh copy of the site. With no local edits the whole model is reloaded. With
        /// edits, a field is taken from the incoming copy only if the wrapped value still equals
        /// the snapshot, so untouched fields follow the incoming data and user edits are kept. If
        /// the user changed Address and the incoming copy has a new Name, Name updates and Address
        /// stays.
        /// </summary>
        public void SyncValue(TopLevelGroup tlg)
        {
            if (!IsDirty)
            {
                SetToplevel(tlg);
            }
            else
            {
                if (Tlg.Name == tlg_backup.Name) Name = tlg.Name;
                if (Tlg.IdFormat == tlg_backup.IdFormat) IdFormat = tlg.IdFormat;
                if (Tlg.Address == tlg_backup.Address) Address = tlg.Address;
                if (Tlg.Email == tlg_backup.Email) Email = tlg.Email;
                if (Tlg.ContactName == tlg_backup.ContactName) ContactName = tlg.ContactName;
                if (Tlg.Phone == tlg_backup.Phone) Phone = tlg.Phone;
                // Coordinates are numbers on the stored object but strings on the model, so they
                // go back through the string setters, which parse them again.
                if (Tlg.Latitude == tlg_backup.Latitude)
                {
                    var value = tlg.Latitude;
                    Latitude = value.ToString();
                }

                if (Tlg.Longitude == tlg_backup.Longitude)
                {
                    var value = tlg.Longitude;
                    Longitude = value.ToString();
                }

                // The incoming copy becomes the new baseline, so the next sync compares against
                // it.
                tlg_backup = tlg;
            }
        }
        
        private string _dbErrorMessage;

        /// <summary>
        /// Cleared by several setters when the user edits, and set by OnDBErrorMessage on the
        /// selected site.
        /// </summary>
        public string DBErrorMessage
        {
            get => _dbErrorMessage;
            set => Set(() => DBErrorMessage, ref _dbErrorMessage, value);
        }

        private string dbStatusMessage;

        /// <summary>
        /// Set directly by DBStatusMessage broadcasts, which every site receives, and cleared on
        /// selection and after save or cancel.
        /// </summary>
        public string DBStatusMessage
        {
            get => dbStatusMessage;
            set => Set(ref dbStatusMessage, value);
        }

        private int maxIdSize;

        public int MaxIdLabelLength
        {
            get => maxIdSize;

            set
            {
                // Clamps to a minimum of 8: setting 5 stores 8, setting 12 stores 12.
                value = value >= 8 ? value : 8; // Max Id label length can not be less than 8
                Set(ref maxIdSize, value);
            }
        }

        private string _idformat;
        public string IdFormat
        {
            // Read straight from the wrapped object; the backing field only lets Set raise change
            // notification.
            get => Tlg.IdFormat;
            set
            {
                Tlg.IdFormat = value;
                Set(() => IdFormat, ref _idformat, value);
                IsDirty = true;
                SaveChangesCommand.RaiseCanExecuteChanged();
            }
        }

        private string _address;
        public string Address
        {
            get => _address;
            set 
            {
                Tlg.Address = value;
                // Validated only while editing, so loading values into the model raises no errors.
                if (EditorEnabled)
                    ValidateString("Address", value, true);
                Set(() => Address, ref _address, value);
                IsDirty = true;
                SaveChangesCommand.RaiseCanExecuteChanged();
            }
        }

        private string _email;
        public string Email
        {
            get => _email;
            set
            {
                // Uses the email rule rather than the plain string rule; clearing DBErrorMessage
                // drops an earlier server error once the user edits.
                if (EditorEnabled)
                    ValidateEmail("Email", value, true);
                Tlg.Email = value;
                Set(() => Email, ref _email, value);
                DBErrorMessage = "";
                IsDirty = true;
                SaveChangesCommand.RaiseCanExecuteChanged();
            }
        }

        private string _contactname;
        public string ContactName
        {
            get => _contactname;
            set
            {
                Tlg.ContactName = value;
                if (EditorEnabled)
                    ValidateString("ContactName", value, true);
                Set(() => ContactName, ref _contactname, value);
                IsDirty = true;
                SaveChangesCommand.RaiseCanExecuteChanged();
            }
        }

        private string _phone;
        public string Phone
        {
            get => _phone;
            set
            {
                // Unlike the other fields, Phone has no validation and does not refresh the save
                // command.
                Tlg.Phone = value;
                Set(() => Phone, ref _phone, value);
                IsDirty = true;
            }
        }


        private string _lat;
        public string Latitude
        {
            get => _lat;
            set
            {
                // Text that doesn't parse in the current culture is kept in the string for the
                // user to correct, while the wrapped Latitude keeps its last parsed number.
                bool bnum = Double.TryParse(value, out var result);
                if (EditorEnabled)
                    ValidateDouble("Latitude", value, true);
                if (bnum)
                    Tlg.Latitude = Double.Parse(value);
                Set(() => Latitude, ref _lat, value);
                DBErrorMessage = "";
                IsDirty = true;
                SaveChangesCommand.RaiseCanExecuteChanged();
            }
        }
        private string _longitude;
        public string Longitude
        {
            get => _longitude;
            set
            {
                // Same rule as Latitude: only parseable text reaches the wrapped object.
                bool bnum = Double.TryParse(value, out double result);
                if (EditorEnabled)
                    ValidateDouble("Longitude", value, true);
                if (bnum)
                    Tlg.Longitude = Double.Parse(value);
                Set(() => Longitude, ref _longitude, value);
                DBErrorMessage = "";
                IsDirty = true;
                SaveChangesCommand.RaiseCanExecuteChanged();
            }
        }
        private bool _isNOID;
        public bool IsNOID
        {
            get => _isNOID;
            set => Set(ref _isNOID, value);
        }

        /// <summary>
        /// Formatted with the general date and time pattern of the current culture each time it is
        /// read.
        /// </summary>
        public string DateCreatedUTC => Tlg.DateCreatedUTC.ToString("G", CultureInfo.CurrentCulture);

        private string datemodUTC;

        public string DateModifiedUTC
        {
            get => datemodUTC;
            set => Set(() => DateModifiedUTC, ref datemodUTC, value);
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                Set(() => IsSelected, ref _isSelected, value);
                // Selecting snapshots the wrapped object for a later revert and broadcasts this
                // Id, which every other site handles in OnLevelChanged by deselecting itself.
                // Deselecting does nothing more.
                if (value)
                {
                    tlg_backup = Cloner<TopLevelGroup>.Clone(Tlg);
                    Messenger.Default.Send(Id, MessengerTokens.TopLevelSelectedChanged);
                    DBErrorMessage = string.Empty;
                    DBStatusMessage = string.Empty;
                }
            }
        }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set => Set(() => IsExpanded, ref _isExpanded, value);
        }

        private bool _editorEnabled;
        public bool EditorEnabled
        {
            get => _editorEnabled;
            set
            {
                // Runs field validation (which acts only when turning on), passes the state to
                // every question and requests focus on the name box. Command states are refreshed
                // on the UI dispatcher, a step skipped when no Application is running.
                Set(() => EditorEnabled, ref _editorEnabled, value);
                ValidateAllFields();
                EnableQuestionsEdit(value);
                FocusName = true;
                var x = Application.Current?.Dispatcher;
                x?.Invoke(
                    () =>
                    {
                        SaveChangesCommand.RaiseCanExecuteChanged();
                        AddQuestion.RaiseCanExecuteChanged();
                    }
                );
            }
        }

        private bool _focusName;
        public bool FocusName
        {
            get => _focusName;
            set => Set(() => FocusName, ref _focusName, value);
        }

        private string _questionTitle;

        public string QuestionTitle
        {
            get => _questionTitle;
            set => Set(() => QuestionTitle, ref _questionTitle, value);
        }

        private int _maxQuestions;
        public int MaxQuestions
        {
            get => _maxQuestions;
            set => Set(() => MaxQuestions, ref _maxQuestions, value);
        }

        /// <summary>
        /// Created once in SetToplevel's initialise pass, then cleared and refilled on later
        /// reloads.
        /// </summary>
        public QuestionModelList Questions { get; set; }

        private QuestionModel _selectedQuestion;

        public QuestionModel SelectedQuestion
        {
            get => _selectedQuestion;
            set => Set(() => SelectedQuestion, ref _selectedQuestion, value);
        }

        /// <summary>
        /// Question editing is offered only when the configured maximum is above zero.
        /// </summary>
        public bool QuestionsEnabled => MaxQuestions > 0;

        /// <summary>
        /// Child group models, rebuilt by SetToplevel and pruned by delete broadcasts.
        /// </summary>
        public ObservableCollection<SecondLevelGroupModel> Groups { get; set; }
        #endregion

        #region RelayCommands
        RelayCommand _saveChangesCommand;

        /// <summary>
        /// Commands are created on first access. Their CanExecute delegates are re-evaluated only
        /// when RaiseCanExecuteChanged is called, which is why the setters call it after each
        /// change.
        /// </summary>
        public RelayCommand SaveChangesCommand => _saveChangesCommand
                   ?? (_saveChangesCommand = new RelayCommand(
                       () => OnSaveChanges(),
                       () => CanSaveChanges()));

        RelayCommand _cancelChangesCommand;

        /// <summary>
        /// Always executable; the prompt inside OnCancelChanges decides between saving and
        /// reverting.
        /// </summary>
        public RelayCommand CancelChangesCommand => _cancelChangesCommand
                   ?? (_cancelChangesCommand = new RelayCommand(
                       () => OnCancelChanges()));

        RelayCommand _addQuestion;
        public RelayCommand AddQuestion => _addQuestion
                                           ?? (_addQuestion = new RelayCommand(
                                               () => OnAddQuestion(),
                                               () => CanAddQuestion()));

        RelayCommand _editLevel;

        public RelayCommand EditLevel => _editLevel
                                           ?? (_editLevel = new RelayCommand(
                                               () => OnEditLevel(),
                                               () => CanEditLevel()));
        #endregion

        #region constructors
        public TopLevelGroupModel(TopLevelGroup tlg, LevelConfig config)
        {
            Config = config;
            // Every site instance registers for the same tokens, so each handler filters by Id or
            // by selection before acting.
            Messenger.Default.Register<int>(this, MessengerTokens.TopLevelSelectedChanged, i =>
            {
                OnLevelChanged(i);
            });
            Messenger.Default.Register<QuestionModel>(this, MessengerTokens.RemoveQuestion, i =>
            {
                OnRemoveQuestion(i);
            });
            Messenger.Default.Register<string>(this, MessengerTokens.DBErrorMessage, i =>
            {
                OnDBErrorMessage(i);
            });
            Messenger.Default.Register<SecondLevelGroupModel>(this, MessengerTokens.DeleteSecondLevel, i =>
            {
                OnDeleteSecondLevel(i);
            });
            // A group save names its site, so only that site is saved with it.
            Messenger.Default.Register<string>(this, MessengerTokens.SaveTopGroup, i =>
            {
                if (i == Id.ToString()) OnSaveTopGroup();
            });
            
            // Only the permission list of the tuple is used.
            Messenger.Default.Register<(Guid, List<UserPermission> )>(this, MessengerTokens.UpdatePermissions, i =>
            {
                OnUpdatePermissions(i.Item2);
            });
            // Marks the site that is the parent of the configured NoID sample point.
            IsNOID = tlg != null && Config.NoIDSP.ParentTopLevelGroupId == tlg.Id;
            DBStatusMessage = "L:";

            Messenger.Default.Register<string>(this, MessengerTokens.DBStatusMessage, i =>
            {
                DBStatusMessage = i;
            });

            // Registered without a token, so it hears configuration-changed messages sent without
            // one.
            Messenger.Default.Register<ApplicationConfigurationChangedMessage>(this, m =>
                OnServerSettingsChanged(m));
            Messenger.Default.Register<string>(this, MessengerTokens.RevertUnsavedChanges, i =>
            {
                RevertChanges();
            });

            Messenger.Default.Register<int>(this, MessengerTokens.TreeElementChanged,
                i =>
                {
                    LoadCashIfNecessary(i);
                });

            // Falls back to 5 questions and an Id length of 12 when no settings are loaded.
            // maxIdSize is written directly, so neither the minimum of 8 nor change notification
            // applies here.
            MaxQuestions = config.Settings != null ? Config.Settings.MaxQtySiteQuestions : 5;
            maxIdSize = config.Settings != null ? config.Settings.MaxSamplePointIdLength : 12;

            // Runs after Config and the limits are set, because it builds the child group models
            // from Config and IdFormat.
            SetToplevel(tlg, true);
        }
        #endregion


        #region Message Handlers

        /// <summary>
        /// Only tells bindings to re-read MaxIdLabelLength; the stored value itself is not changed.
        /// </summary>
        private void OnServerSettingsChanged(ApplicationConfigurationChangedMessage m)
        {
            RaisePropertyChanged("MaxIdLabelLength");
        }
        
        /// <summary>
        /// Tlg is assigned first because every field setter below writes into it. The initialise
        /// pass creates the collections and hooks the question handler once; later calls reuse the
        /// collections and clear them first.
        /// </summary>
        private void SetToplevel(TopLevelGroup tlg, bool initialise = false)
        {

            Tlg = tlg;

            Name = tlg.Name;
            IdFormat = tlg.IdFormat;
            Address = tlg.Address;
            Email = tlg.Email;
            ContactName = tlg.ContactName;
            Phone = tlg.Phone;
            Latitude = tlg.Latitude.ToString();
            Longitude = tlg.Longitude.ToString();
            DateModifiedUTC = Tlg.DateModifiedUTC?.ToString("G", CultureInfo.CurrentCulture);
            if (initialise)
            {
                Questions = new QuestionModelList(QuestionLevel.TopLevel);
                Questions.CollectionChanged += QuestionsOnCollectionChanged;
                Groups = new ObservableCollection<SecondLevelGroupModel>();
            }
            else
            {
                Questions.Clear();
                Groups.Clear();
            }

            // Questions are added after the CollectionChanged hook is in place, so each added
            // question gets watched for changes.
            if (tlg.Questions != null)
                Questions.AddList(tlg.Questions);

            if (tlg.Groups != null)
                foreach (var f in tlg.Groups)
                {
                    // Each group is built with this model as parent and the current IdFormat.
                    Groups.Add(new SecondLevelGroupModel(this, f, Config, IdFormat));
                    // A group rebuilt after sign-in (a revert, a sync) takes the signed-in user's permissions.
                    if (permissions != null) Groups.Last().OnUpdatePermissions(permissions);
                }

            FocusName = true;

            AddQuestion.RaiseCanExecuteChanged();
            SaveChangesCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Handles only Add and Remove: added questions get OnQuestionChanged, and removed ones are
        /// unhooked.
        /// </summary>
        private void QuestionsOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                foreach (QuestionModel na in e.NewItems)
                    na.PropertyChanged += OnQuestionChanged;
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                foreach (QuestionModel oa in e.OldItems)
                    oa.PropertyChanged -= OnQuestionChanged;
        }

        /// <summary>
        /// Refreshes both commands only for properties the question says need validation; other
        /// property changes are ignored.
        /// </summary>
        private void OnQuestionChanged(object sender, PropertyChangedEventArgs e)
        {
            if ((sender is QuestionModel model) && model.ShouldValidate(e.PropertyName))
            {

                AddQuestion.RaiseCanExecuteChanged();
                SaveChangesCommand.RaiseCanExecuteChanged();
                return;
            }

        }

        /// <summary>
        /// An empty or whitespace site filter matches every site and leaves the group view filter
        /// as it was. Otherwise the name is matched case-insensitively by contains, e.g. "nor"
        /// matches "North Site", and the group view filter is set from filterSec. The result
        /// depends only on the site name, not on whether any group matched.
        /// </summary>
        public bool FilterNode(string filterTop, string filterSec)
        {
            if (string.IsNullOrWhiteSpace(filterTop)) return true;

            bool upto = (Name ?? string.Empty).ToUpper().Contains(filterTop.ToUpper());

            CollectionViewSource.GetDefaultView(Groups).Filter = obj => ((SecondLevelGroupModel) obj).FilterNode(filterSec);

            return upto;
        }

        /// <summary>
        /// Returns the first group whose name matches exactly, with case counted, or null when none
        /// does; the result is the group model itself.
        /// </summary>
        public SecondLevelGroupModel GetGroupIdByName(string name)
        {
            return Groups.FirstOrDefault(x => x.Name == name);
        }
        #endregion

        #region Edit Life Cycle
        /// <summary>
        ///     Beginning of end to end editing
        /// </summary>
        public void OnEditLevel()
        {
            // Does nothing unless this site is selected.
            if(IsSelected)
            {
                EditorEnabled = true;
                FocusName = true;
                //  Backup current data in case of revert.
                SyncAfterStartEditValue(Tlg);
                // The editor is enabled and the snapshot taken before other listeners hear
                // EditLevel; CanEdit is then cleared so the edit command stays disabled while
                // editing.
                Messenger.Default.Send(true, MessengerTokens.EditLevel);
                CanEdit = false;
                EditLevel.RaiseCanExecuteChanged();
                AddQuestion.RaiseCanExecuteChanged();
                SaveChangesCommand.RaiseCanExecuteChanged();
            }

        }

        private bool CanEditLevel()
        {
            return CanEdit;
        }

        /// <summary>
        /// Handles a selection broadcast: every site other than the selected one collapses and
        /// deselects, and the selected site ignores its own broadcast.
        /// </summary>
        private void OnLevelChanged(int i)
        {
            if (Id != i)
            {
                IsExpanded = false;
                IsSelected = false;
                FocusName = false;
            }
        }

        /// <summary>
        /// The signed-in user's permissions: a site loaded with the tree hears them, a new site is
        /// given them; its groups rebuilt later take them too.
        /// </summary>
        internal void OnUpdatePermissions(List<UserPermission> i)
        {
            // CanEdit follows the EditTLG permission alone.
            CanEdit = i.Contains(UserPermission.EditTLG);
            permissions = i;
            EditLevel.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The delete broadcast reaches every site, so only the parent site removes the group.
        /// </summary>
        private void OnDeleteSecondLevel(SecondLevelGroupModel i)
        {
            if (i.ParentId == Id)
            {
                Groups.Remove(i);
            }
        }

        private void OnSaveTopGroup()
        {
            OnSaveChanges();
        }

        /// <summary>
        ///     Saves the changes.
        /// </summary>
        private void OnSaveChanges()
        {
            // Closes the editor, stamps the modification time locally and sends this model to
            // listeners: an unsaved site (Id 0) goes out as a new-site confirmation, and any other
            // as an update. CanEdit is then restored.
            EditorEnabled = false;
            DateModifiedUTC = DateTime.UtcNow.ToString("G", CultureInfo.CurrentCulture);
            Messenger.Default.Send(new NotificationMessage<TopLevelGroupModel>(this, ""),
                Id == NotSavedId ? MessengerTokens.NewLevelConfirmed : MessengerTokens.UpdateConfirmed);
            CanEdit = true;
            EditLevel.RaiseCanExecuteChanged();
            AddQuestion.RaiseCanExecuteChanged();
            SaveChangesCommand.RaiseCanExecuteChanged();
        }

        private bool CanSaveChanges()
        {
            // Saving needs an open editor and a dirty model.
            if (!EditorEnabled || !IsDirty)
                return false;
            // An empty name is validated here, so the required-name error appears even if the user
            // never typed in the field.
            if (string.IsNullOrEmpty(Name))
            {
                ValidateString("Name", Name, true);
            }

            if (HasErrors)
            {
               return false;   
            }
            // Clean questions are ignored; if any question is dirty, every dirty one must be
            // valid.
            bool ret = Questions.Any(x => x.IsDirty) ? CheckAllIsValid() : true;

            return ret;
        }

        /// <summary>
        ///     Reverts the changes.
        /// </summary>
        public void OnCancelChanges()
        {
            // The prompt defaults to No. Yes tries to save and, if saving isn't possible, keeps
            // the editor open with a warning; No reverts to the snapshot.
            if (MessageBox.Show(Resources.UnsavedIdChangesMessage, Resources.UnsavedIdChangesMessageTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                if (CanSaveChanges())
                {
                    OnSaveChanges();
                    PostCancelOrSave();
                }
                else
                {
                    MessageBox.Show(Resources.CantSaveUnsavedIdChangesMessage, Resources.UnsavedIdChangesMessageTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    AddQuestion.RaiseCanExecuteChanged();
                    SaveChangesCommand.RaiseCanExecuteChanged();
                }
            }
            else
            {
                RevertChanges();
            }
        }

        /// <summary>
        /// Shared tail of save-from-cancel and revert: closes the editor, clears messages, the
        /// dirty flag and field errors, and re-enables editing.
        /// </summary>
        private void PostCancelOrSave()
        {
            EditorEnabled = false;
            DBErrorMessage = string.Empty;
            DBStatusMessage = string.Empty;
            IsDirty = false;
            CanEdit = true;
            RemoveAllErrors();
            EditLevel.RaiseCanExecuteChanged();
            AddQuestion.RaiseCanExecuteChanged();
            SaveChangesCommand.RaiseCanExecuteChanged();
        }

        private void RevertChanges()
        {
            if (Id == NotSavedId) // temporary element
            {
                // delete item with id = 0 from the TopLevelGroups of the main window view model.
                Messenger.Default.Send(true, MessengerTokens.DeleteTLGConfirmed);
            }

            // The snapshot is reloaded into the model. PostCancelOrSave runs afterwards, so
            // IsDirty, which the field setters set during the reload, ends up false.
            SetToplevel(tlg_backup);
            Messenger.Default.Send(string.Empty, MessengerTokens.CancelEdit);
            PostCancelOrSave();
        }

        #endregion

        /// <summary>
        /// Builds the label cache once per site, on demand, when the tree reports this site's Id;
        /// Id 0 and other sites are ignored. The dictionary is assigned before the first await, so
        /// a second message that arrives mid-load finds a cache and returns.
        /// </summary>
        private async void LoadCashIfNecessary(int id)
        {
            if (id == 0 || this.Id != id) 
                return;
            if(LabelsCash != null)
            {
                return;
            }
            else
            {
                // The service is resolved from the application's service provider.
                var service = (GasAnalyserManagerService)App.ServiceProvider.GetService(typeof(GasAnalyserManagerService));
                LabelsCash = new Dictionary<int, HashSet<string>>();
                try
                {
                    // Unsaved groups (Id 0) have no stored labels to fetch.
                    foreach (var group in Groups.Where(g => g.Id != NotSavedId).ToList())
                    {
                        var samples = await service.GetSamplePointsForGroupAsync(group.Id);
                        // Labels are stored case-insensitively, so "A1" and "a1" count as the same
                        // label. If two groups share an Id, the later one replaces the earlier entry.
                        LabelsCash[group.Id] = samples.Select(x => x.Label).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch (Exception)
                {
                    // A failed load leaves no cache, so the next message for this site loads again.
                    LabelsCash = null;
                }
            }
        }

        #region Question Methods

        private void OnAddQuestion()
        {
            // Adds a new alphanumeric question and marks the site dirty.
            Questions.Add(new AlphanumericQuestion(), true, true);

            IsDirty = true;
            AddQuestion.RaiseCanExecuteChanged();
            SaveChangesCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Adding needs an open editor and, as in CanSaveChanges, every dirty question must be
        /// valid, so no new question can be added while one being edited is invalid.
        /// </summary>
        private bool CanAddQuestion()
        {
            if (!EditorEnabled) 
                return false;

            bool addQuestion = Questions.Any(x => x.IsDirty) ? CheckAllIsValid() : true;

            return addQuestion;
        }

        /// <summary>
        /// ANDs IsValid over the dirty questions only; with no dirty questions it returns true.
        /// </summary>
        private bool CheckAllIsValid()
        {
            bool retVal = true;
            foreach (var question in Questions)
            {
                if (question.IsDirty)
                    retVal &= question.IsValid;
            }

            return retVal;
        }

        /// <summary>
        /// Only the selected site reacts: it reopens the editor and shows the error.
        /// </summary>
        private void OnDBErrorMessage(string i)
        {
            //set edit only toplevel is selected
            if (IsSelected)
            {
                EditorEnabled = true;
                DBErrorMessage = i;
            }
        }

        /// <summary>
        /// Passes the editor state on to each question.
        /// </summary>
        private void EnableQuestionsEdit(bool value)
        {
            foreach (var q in Questions)
            {
                q.EditorEnabled = value;
            }
        }

        private void OnRemoveQuestion(QuestionModel q)
        {
            // Only site-level questions that belong to this site are removed here. Other types,
            // and questions of other sites, are ignored.
            if (q.Type == QuestionLevel.TopLevel && Questions.Any(question => question == q))
            {
                Questions.Remove(q);
                IsDirty = true;
                AddQuestion.RaiseCanExecuteChanged();
                SaveChangesCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion

        /// <summary>
        /// Folds the child models back into the wrapped object: groups come from each model's Slg
        /// and questions from the list's GetList, replacing what Tlg held. Returns the same object
        /// the model wraps.
        /// </summary>
        public TopLevelGroup GetTopLevelGroup()
        {
            List<SecondLevelGroupModel> slg0 = new List<SecondLevelGroupModel>(Groups);
            List<SecondLevelGroup> slg = slg0.ConvertAll(new Converter<SecondLevelGroupModel, SecondLevelGroup>(GroupfromModel));
            Tlg.Groups = new SecondLevelGroupList();
            Tlg.Groups.AddRange(slg);
            Tlg.Questions = new List<Question>();
            Tlg.Questions = this.Questions.GetList();
            return Tlg;
        }

        /// <summary>
        /// Converter used by GetTopLevelGroup; returns the group model's stored object.
        /// </summary>
        public static SecondLevelGroup GroupfromModel(SecondLevelGroupModel mod)
        {
            return mod.Slg;
        }
    }
}
