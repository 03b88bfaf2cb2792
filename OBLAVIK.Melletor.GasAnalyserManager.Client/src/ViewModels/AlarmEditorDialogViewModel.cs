using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// Edits alarm and target thresholds for one instrument, identified by Id. Changes stay local
    /// until Save sends the whole list on the EditAlarmComplete token.
    /// </summary>
    public class AlarmEditorDialogViewModel : ModelBase
    {
        /// <summary>
        /// Binding list with the TriggerRules enum descriptions.
        /// </summary>
        private static Dictionary<TriggerRules, string> triggerRuleDescriptions;

        /// <summary>
        /// Binding list with the AlarmTargetTypes enum descriptions.
        /// </summary>
        private static Dictionary<AlarmTargetTypes, string> triggerTypeDescriptions;

        /// <summary>
        /// Indicate, if at least one alarm was deleted.
        /// </summary>
        private bool alarmWasDeleted = false;

        #region public command properties
        /// <summary>
        /// Gets the add row command.
        /// </summary>
        /// <value>
        /// The add row command.
        /// </value>
        private RelayCommand addRowCommand;
        
        /// <summary>
        /// Gets the remove row command.
        /// </summary>
        /// <value>
        /// The remove row command.
        /// </value>
        private RelayCommand deleteRowCommand;

        /// <summary>
        /// The save RelayCommand.
        /// </summary>
        private RelayCommand saveAlarms;

        /// <summary>
        /// The cancel changes RelayCommand.
        /// </summary>
        public RelayCommand cancelChanges;

        #endregion

        /// <summary>
        /// The alarm list.
        /// </summary>
        /// <value>
        /// The alarm list.
        /// </value>
        public AlarmTargetViewModelCollection AlarmList { get; set; }

        /// <summary>
        /// The alarmable channels.
        /// </summary>
        /// <value>
        /// The alarmable channels.
        /// </value>
        public ChannelCollection AlarmableChannels { get; set; }

        /// <summary>
        /// Gets the identifier number.
        /// </summary>
        /// <value>
        /// The identifier number.
        /// </value>
        public int Id { get; set; }

        /// <summary>
        /// Gets the TriggerRules description list.
        /// </summary>
        /// <value>
        /// The Trigger rule descriptions.
        /// </value>
        public Dictionary<TriggerRules, string> TriggerRuleDescriptions
        {
            get
            {
                // The description maps are static, so the first instance to read them builds them
                // and every later instance shares the same dictionaries.
                if (triggerRuleDescriptions == null)
                {
                    triggerRuleDescriptions = new Dictionary<TriggerRules, string>();
                    triggerRuleDescriptions[TriggerRules.Above] = "Above";
                    triggerRuleDescriptions[TriggerRules.Between] = "Between";
                    triggerRuleDescriptions[TriggerRules.Below] = "Below";
                    triggerRuleDescriptions[TriggerRules.OutsideOf] = "Outside of";
                }

                return triggerRuleDescriptions;
            }
        }

        /// <summary>
        /// Gets the AlarmTargetTypes description list.
        /// </summary>
        /// <value>
        /// The Trigger type descriptions.
        /// </value>
        public Dictionary<AlarmTargetTypes, string> TriggerTypeDescriptions
        {
            get
            {
                return triggerTypeDescriptions ?? (triggerTypeDescriptions = new Dictionary<AlarmTargetTypes, string>
                {
                    {AlarmTargetTypes.Alarm, "Alarm"},
                    {AlarmTargetTypes.Target, "Target"}
                });
            }
        }

        /// <summary>
        /// Gets the value that indicate, if at least one row is selected.
        /// </summary>
        /// <value>
        /// The is row selected.
        /// </value>
        private bool IsRowSelected
        {
            get
            {
                // A null list counts as having no selection, so the delete command stays disabled
                // instead of throwing.
                return this.AlarmList != null ? this.AlarmList.Any(x => x.IsSelected) : false;
            }
        }

        /// <summary>
        /// Gets or sets the alarm was deleted.
        /// </summary>
        /// <value>
        /// The alarm was deleted.
        /// </value>
        public bool AlarmWasDeleted
        {
            get
            {
                return this.alarmWasDeleted;
            }

            set
            {
                this.alarmWasDeleted = value;
                // Deleting rows can enable Save even when no remaining row is new, so CanSave has
                // to be re-queried whenever this flag changes.
                this.SaveAlarms.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets the add row command.
        /// </summary>
        /// <value>
        /// The add row command.
        /// </value>
        public RelayCommand AddRowCommand
        {
            get
            {
                // The command is created once and cached, so RaiseCanExecuteChanged is called on
                // the same instance the view binds to.
                return this.addRowCommand ?? (this.addRowCommand = new RelayCommand(
                           () =>
                           {
                               this.AddRow();
                           },
                           () => this.CanAddRow()));
            }
        }

        /// <summary>
        /// Gets the remove row command.
        /// </summary>
        /// <value>
        /// The remove row command.
        /// </value>
        public RelayCommand DeleteRowCommand
        {
            get
            {
                return this.deleteRowCommand ?? (this.deleteRowCommand = new RelayCommand(
                           () =>
                           {
                               this.DeleteRow();
                           },
                           () => this.IsRowSelected));
            }
        }

        /// <summary>
        /// Gets the save RelayCommand.
        /// </summary>
        /// <value>
        /// The save.
        /// </value>
        public RelayCommand SaveAlarms
        {
            get
            {
                return this.saveAlarms ?? (this.saveAlarms = new RelayCommand(
                           () =>
                               {
                                   this.OnSaveAlarms();
                                },
                            () => this.CanSave()));
            }
        }

        /// <summary>
        /// Gets the cancel changes RelayCommand.
        /// </summary>
        /// <value>
        /// The cancel changes.
        /// </value>
        public RelayCommand CancelChanges
        {
            get
            {
                return this.cancelChanges ?? (this.cancelChanges = new RelayCommand(
                           () =>
                               {
                                   this.OnCancelChanges();
                               }, false));
            }
        }

        /// <summary>
        /// The current alarm.
        /// </summary>
        private AlarmTargetViewModel currentAlarm;

        /// <summary>
        /// Gets the current alarm.
        /// </summary>
        /// <value>
        /// The current alarm.
        /// </value>
        public AlarmTargetViewModel CurrentAlarm
        {
            get
            {
                return this.currentAlarm;
            }

            set
            {
                this.currentAlarm = value;
                // Delete depends on row selection, so changing the current row re-queries it.
                this.DeleteRowCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmEditorDialogViewModel"/> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="alarms">The alarms.</param>
        /// <param name="channels">The channels.</param>
        public AlarmEditorDialogViewModel(int id, List<AlarmTargetSetting> alarms, ChannelCollection channels)
        {
            this.Id = id;
            this.AlarmableChannels = channels;
            this.AlarmList = new AlarmTargetViewModelCollection();
            
            foreach (var alarm in alarms)
            {
                this.AlarmList.Add(new AlarmTargetViewModel(alarm, this.AlarmableChannels));
            }

            // The handler is hooked after the initial rows are added, so loading existing alarms
            // neither flags a deletion nor attaches per-row handlers; those rows get their
            // handlers later through AddPropertyChangedHandlerIfNeed.
            this.AlarmList.CollectionChanged += this.AlarmsCollectionChanged;

            // The view asks for a duplicate check through the messenger and gets the result back
            // through the message callback.
            Messenger.Default.Register<RequestMessage<(bool Result, List<AlarmTargetViewModel> DuplicatedChannels)>>(
                this,
                MessengerTokens.CheckDuplicateChannels,
                          (message) => { message.Callback(this.ValidateDuplicateAlarm()); });
        }

        /// <summary>
        /// Validates the new Alarm targets. Duplicates with existing alarm targets is not allowed.
        /// </summary>
        /// <returns>
        /// A Result of the validation and the duplicated alarms.
        /// </returns>
        private (bool Result, List<AlarmTargetViewModel> DuplicatedChannels) ValidateDuplicateAlarm()
        {
            // New rows with a name are checked against every named row, new or existing. Every
            // member of a duplicated group is returned; for example, two rows named CO2 give two
            // entries.
            var duplicatedChannelAlarms = this.AlarmList.Where(x => x != null && x.Name != null).
                         GroupBy(x => x.Name).
                         Where(g => g.Count() > 1 && g.Any(x => x.IsNew)).
                         SelectMany(g => g).ToList();

            if (duplicatedChannelAlarms.Any())
            {
                return (false, duplicatedChannelAlarms);
            }

            // On success the list is null, not empty, so callers must check Result before using
            // it.
            return (true, null);
        }

        /// <summary>
        /// Adds the row to the table.
        /// </summary>
        private void AddRow()
        {
            if (this.AlarmList == null)
            {
                this.AlarmList = new AlarmTargetViewModelCollection();
            }
            else if (this.currentAlarm != null && this.currentAlarm.Value.ChannelId == 0)
            {
                return;
            }

            var target = new AlarmTargetViewModel(TriggerRules.Above, this.AlarmableChannels);
            target.IsNew = true;
            // The handler is attached here, and AlarmsCollectionChanged attaches it again on Add.
            // The new row therefore has two subscriptions, and AlarmChanged runs twice per change.
            target.PropertyChanged += this.AlarmChanged;

        
            this.AlarmList.Add(target);
            this.CurrentAlarm = target;
            this.AddRowCommand.RaiseCanExecuteChanged();
            this.DeleteRowCommand.RaiseCanExecuteChanged();
            this.SaveAlarms.RaiseCanExecuteChanged();
        }
             
        /// <summary>
        /// Handles the CollectionChanged event of the AlarmsCollection control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void AlarmsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Subscribes each added row so that its edits re-evaluate Save.
                foreach (var item in e.NewItems)
                {
                    ((AlarmTargetViewModel)item).PropertyChanged += this.AlarmChanged;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var item in e.OldItems)
                {
                    ((AlarmTargetViewModel)item).PropertyChanged -= this.AlarmChanged;
                }

                // Any removal is treated as an unsaved change, even if the list ends up empty.
                this.AlarmWasDeleted = true;
            }
        }

        /// <summary>
        /// Alarms the changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void AlarmChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change marks the row as new, including IsSelected toggles, so selecting
            // a row can enable Save.
            if (!(sender is AlarmTargetViewModel alarm))
            {  
                return; 
            }
            alarm.IsNew = true;

            if (alarm.ShouldValidate(e.PropertyName))
            {
                this.SaveAlarms.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Determines whether this instance can add row.
        /// </summary>
        /// <returns>
        /// <c>true</c> if this instance can add row; otherwise, <c>false</c>.
        /// </returns>
        private bool CanAddRow()
        {
            return true;
        }

        /// <summary>
        /// Removes a row from the table.
        /// </summary>
        private void DeleteRow()
        {
            var confirmationResult = MessageBox.Show(
                                     Resources.DoYouWantDeleteAlarmsMessage,
                                     Resources.AlarmEditorTitle,
                                     MessageBoxButton.YesNo,
                                     MessageBoxImage.Question);

            if (confirmationResult == MessageBoxResult.No)
            {
                return;
            }

            // The selection is copied to a list first, because removing items while enumerating
            // AlarmList would invalidate the enumeration.
            var selectedItems = this.AlarmList.Where(x => x.IsSelected).ToList();
            var items = new object[selectedItems.Count];
            var i = 0;
            foreach (var item in selectedItems)
            {
                // Rows whose text is the grid placeholder are skipped and leave trailing null
                // slots in the array; the type check below drops those nulls.
                if (item.ToString() != "{NewItemPlaceholder}")
                {
                    items[i++] = item;
                }
            }

            foreach (var item in items)
            {
                if (item is AlarmTargetViewModel)
                {
                    ((AlarmTargetViewModel)item).PropertyChanged -= this.AlarmChanged;
                    this.AlarmList.Remove(item as AlarmTargetViewModel);
                }
            }

            this.SaveAlarms.RaiseCanExecuteChanged();
            this.DeleteRowCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Performs the save Action.
        /// </summary>
        private void OnSaveAlarms()
        {
            // Clearing IsNew raises PropertyChanged, and AlarmChanged sets IsNew back to true.
            // Whether anything stays cleared depends on how AlarmTargetViewModel reports that
            // change.
            foreach (var item in this.AlarmList)
            {
                item.IsNew = false;
            }

            this.AlarmWasDeleted = false;

            // The collection is cast to List<AlarmTargetSetting>, which relies on a conversion
            // defined by AlarmTargetViewModelCollection.
            Messenger.Default.Send((this.Id, (List<AlarmTargetSetting>)this.AlarmList), MessengerTokens.EditAlarmComplete);
            MessageBox.Show(Resources.NewAlarmsSaveMessage, Resources.AlarmEditorTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            this.SaveAlarms.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Determines whether this instance can save.
        /// </summary>
        /// <returns>
        /// <c>true</c> if this instance can save; otherwise, <c>false</c>.
        /// </returns>
        private bool CanSave()
        {
            if (this.AlarmList == null)
            {
                return false;
            }

            // An empty list can only be saved when it became empty by deleting rows.
            if (!this.AlarmList.Any() && !this.AlarmWasDeleted)
            {
                return false;
            }

            // Rows loaded in the constructor have no handler yet, so CanSave attaches them the
            // first time it runs. It does nothing if any row already has a handler.
            this.AddPropertyChangedHandlerIfNeed();

            if (this.AlarmList.Any(x => x.IsNew) || this.AlarmWasDeleted)
            {
                var result = true;
                // Every row is validated rather than stopping at the first error, so all rows show
                // their errors at once.
                foreach (var item in this.AlarmList)
                {
                    item.PerformValidation();
                    result &= !item.HasErrors;
                }

                return result;
            }

            return false;
        }

        /// <summary>
        /// Adds the property changed handler if need.
        /// </summary>
        private void AddPropertyChangedHandlerIfNeed()
        {
            if (!this.AlarmList.Any(x => x.HasPropertyChangedHandler()))
            {
                foreach (var item in this.AlarmList)
                {
                    if (!item.HasPropertyChangedHandler())
                    {
                        item.PropertyChanged += this.AlarmChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Performs the cancel changes Action.
        /// </summary>
        private void OnCancelChanges()
        {
            Messenger.Default.Send<bool>(false, MessengerTokens.CloseAlarmEditorDialog);
            // After cancel, adds and removes no longer update the handlers or the deletion flag
            // for this instance.
            this.AlarmList.CollectionChanged -= this.AlarmsCollectionChanged;
            this.SaveAlarms.RaiseCanExecuteChanged();
        }
    }
}
