/*
 * Wraps one SamplePoint for editing in the UI. It keeps a working copy (SP) and a saved copy
 * (SP_backup), and builds one SamplePointPropertyModel per property profile in the LevelConfig.
 * The names of edited fields go into Modified, and ToSave is true when that list has entries or
 * the point is new. It exchanges MvvmLight Messenger messages with the rest of the client, and
 * each handler checks the sample point id because every registered model receives every message.
 * The constructor sets up the state and registrations, BackUp takes a snapshot after a save, Reset
 * rolls back to that snapshot, and GetSamplePoint writes the property values back into SP.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class SamplePointModel : ModelBase
    {
        /// <summary>
        /// The setter sends (Id, value) on every assignment, not only when the value changes, so
        /// the constructor's initial assignment is broadcast too.
        /// </summary>
        private bool oblavikPlates;
        public bool OBLAVIKPlates
        {
            get => oblavikPlates;
            set
            {
                Set(() => OBLAVIKPlates, ref oblavikPlates, value);
                Messenger.Default.Send((SP.Id, value), MessengerTokens.SamplePointOBLAVIKPlatesChanged);
            }
        }

        /// <summary>
        /// Names of the property profiles of each special kind, found in the constructor and used
        /// as keys into Properties; each stays null when the config has no such profile.
        /// </summary>
        string alarmpropertyname;
        string questionspropertyname;

        string flowdevicename;
        string pipename;
        string orificename;
        string pumpRunTime;

        /// <summary>
        /// Set by OnSPLoaded once the parent group reports it is loaded; until then
        /// OnSPPropertyChanged ignores every message.
        /// </summary>
        bool isLoaded;
        /// <summary>
        /// SP is the copy being edited, and SP_backup is the last saved state that the Label setter
        /// compares against and Reset restores.
        /// </summary>
        private SamplePoint SP;
        private SamplePoint SP_backup;
        private string labelmask;
        int maxsize;

        private string _label;
        public string Label
        {
            get => _label;
            set
            {
                // Comparing against the backup decides whether the label counts as an edit. SP
                // only takes a value that passes validation, but _label always takes the typed
                // value so the field shows what was entered.
                if (SP_backup.Label != value)
                {
                    if (!Modified.Contains(nameof(Label)))
                    {
                        Modified.Add(nameof(Label));
                    }
                    if (ValidateStringVsPattern(nameof(Label), value, labelmask, maxsize))
                    {
                        SP.Label = value;
                    }
                }
                else
                {
                    // Validation still runs here so any earlier error on the field is
                    // re-evaluated, and the working SamplePoint takes the saved label back.
                    ValidateStringVsPattern(nameof(Label), value, labelmask, maxsize);
                    SP.Label = value;

                    Modified.Remove(nameof(Label));
                }
                Set(() => Label, ref _label, value);

            }
        }

        private bool _isFocused;
        public bool IsFocused
        {
            get => _isFocused;
            set => Set(() => IsFocused, ref _isFocused, value);
        }

        /// <summary>
        /// Modified holds names of edited fields (Label, Order or property names); ErrorProperties
        /// holds property names reported with errors through SPPropertyHasError.
        /// </summary>
        private List<string> Modified;
        private List<string> ErrorProperties;
        public int Id { get => SP.Id; }
        public LevelConfig Config { get; set; }
        /// <summary>
        /// An Id of zero or less marks a point not yet stored; SetNewId replaces it after
        /// insertion.
        /// </summary>
        public bool IsNew => SP.Id <= 0;
        public bool ToSave => IsNew || Modified.Count > 0;

        public ObservableDictionary<string, List<SamplePointTypeOption>> OptionsList { get; set; }
        public ObservableDictionary<string, SamplePointPropertyModel> Properties { get; set; }

        /// <summary>
        /// Rolls back only when something was edited. Assigning Label goes through the setter's
        /// unchanged branch, which removes Label from Modified, and Modified is cleared at the end
        /// for the remaining entries. IsSelected is cleared in every case, which also broadcasts
        /// SPSelectionChanged.
        /// </summary>
        public void Reset()
        {

            if (Modified.Any())
            {
                // SP becomes a copy of the backup, so later edits to SP leave SP_backup as saved.
                SP = Cloner<SamplePoint>.Clone(SP_backup);
                Label = SP_backup.Label;
                foreach (var name in Properties.Keys)
                {
                    Properties[name].Reset();
                }
                Messenger.Default.Send(SP.Id, MessengerTokens.CheckIsValidSamplePoint);
                Modified.Clear();
            }
            IsSelected = false;
        }

        public void BackUp(int id)
        {
            // BackUp is also reached through the BackUpSP message sent to every model, so only the
            // model with the matching id takes a snapshot.
            if (SP.Id == id)
            {
                SP_backup = Cloner<SamplePoint>.Clone(SP);
                // The constructor calls BackUp before Properties is created, so Properties can be
                // null here.
                if (Properties != null && Properties.Any())
                {
                    foreach (var name in Properties.Keys)
                    {
                        Properties[name].BackUp();
                    }
                }
                Modified.Clear();
                IsSelected = false;
            }
        }

        /// <summary>
        /// The diameter limits are refreshed first so they follow the current unit system, then
        /// each property reformats its own value.
        /// </summary>
        void OnUoMFormatChanged(UserSettings i)
        {
            ChangeMinMaxDiameters();

            foreach (var name in Properties.Keys)
            {
                Properties[name].ChangeUomFormat(i);
            }    
        }

        void ChangeMinMaxDiameters()
        {
            // Any unit system other than the two listed leaves the previous limits unchanged.
            switch(BaseCommonHelpers.GetUnitsOfMeasurements())
            {
                case GeneralUnitOfMeasurements.Metric:
                    MinDiameter = 1;
                    MaxDiameter = 100000;
                    break;
                case GeneralUnitOfMeasurements.Imperial:
                    MinDiameter = 0.04;
                    MaxDiameter = 394;
                    break;
            }
        }
        /// <summary>
        /// Replaces each '.' in the mask with '0', appends the number, then removes the first "0"
        /// until the text is as long as the mask. With the mask "...." and 7: "00007" becomes
        /// "0007"; with 123: "0000123" becomes "0123".
        /// </summary>
        private string Setlabel(int v)
        {
            var l = labelmask.Length;
            var label = $"{labelmask.Replace(".", "0")}{v}";
            while (label.Length > l)
            {
                var i = label.IndexOf("0");
                label = label.Remove(i, 1);
            }
            return label;
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // The selection change is broadcast with the id on every assignment, including the
            // resets in Reset and BackUp.
            set
            {
                Set(() => IsSelected, ref _isSelected, value);
                Messenger.Default.Send((SP.Id, value), MessengerTokens.SPSelectionChanged);
            }
        }
        private bool _isNOID;
        public bool IsNOID { get => _isNOID; set => Set(ref _isNOID, value); }

        private double _minDiameter;
        public double MinDiameter { get => _minDiameter; set => Set(ref _minDiameter, value); }

        private double _maxDiameter;
        public double MaxDiameter { get => _maxDiameter; set => Set(ref _maxDiameter, value); }

        RelayCommand _editAlarms;
        public RelayCommand EditAlarms
        {
            get
            {
                return _editAlarms
                   ?? (_editAlarms = new RelayCommand(
                                         () =>
                                         {
                                             EditSPAlarms();
                                         }));
            }
        }

        private void EditSPAlarms()
        {
            // Only channels that can be alarm targets are offered. The result comes back through
            // EditAlarmComplete.
            ChannelCollection collection = new ChannelCollection();
            collection.AddRange(Config.Channels.Where(x => x.CanAlarmTarget));
            Messenger.Default.Send<(int,List<AlarmTargetSetting>, ChannelCollection)>((SP.Id,SP.ChannelAlarmList,collection), MessengerTokens.EditAlarmStart);
        }

        RelayCommand _editQuestions;
        public RelayCommand EditQuestions
        {
            get
            {
                return _editQuestions
                   ?? (_editQuestions = new RelayCommand(
                                         () =>
                                         {
                                             EditSPQuestions();
                                         }));
            }
        }

        public int Order
        {
            get
            {
                return SP.Order;
            }
            // A new position is saved like any other edit, but setting the old value back does not
            // remove Order from Modified.
            set
            {
                // A new position is saved like any other edit.
                if (SP.Order != value && !Modified.Contains(nameof(Order))) Modified.Add(nameof(Order));
                SP.Order = value;
            }
        }

        private void EditSPQuestions()
        {
            // Sends the current questions with the configured maximum count; the edited list comes
            // back through EditSPQuestionsComplete.
            Messenger.Default.Send<(int, List<Question>, int)>((SP.Id,SP.QuestionList,Config.Settings.MaxQtyIdQuestions), MessengerTokens.EditSPQuestionsStart);
        }

        public SamplePointModel(SamplePoint sp, string lm, LevelConfig config)
        {
            Config = config;
            maxsize = Config.Settings.MaxSamplePointIdLength;

            // Marks this model as the config's no-ID sample point when the ids match.
            IsNOID = Config.NoIDSP.Id == sp.Id;

            // Modified must exist before BackUp clears it and before the Label setter reads it;
            // BackUp must run before Label is set because the setter compares against SP_backup.
            Modified = new List<string>();
            ErrorProperties = new List<string>();
            SP = sp;

            BackUp(sp.Id);
            Label = SP.Label;
            labelmask = lm;

            Properties = new ObservableDictionary<string, SamplePointPropertyModel>();
            OptionsList = new ObservableDictionary<string, List<SamplePointTypeOption>>();


            // First pass: every profile gets a blank property model under its name, and the
            // special profile names are recorded. Only Option and FlowDeviceType profiles add an
            // option list.
            foreach (var item in Config.SPP.PropertyProfiles)
            {
                if (item.Value.Type == DataType.PerChannelAlarm)
                {
                    alarmpropertyname = item.Value.Name;
                }
                if (item.Value.Type == DataType.Questions)
                {
                    questionspropertyname = item.Value.Name;
                }
                if (item.Value.Property.Id == PropertyTypeIds.FlowDeviceType)
                {
                    flowdevicename = item.Value.Name;
                }
                if (item.Value.Property.Id == PropertyTypeIds.PipeDiameter)
                {
                    pipename = item.Value.Name;
                }
                if (item.Value.Property.Id == PropertyTypeIds.OrificeDiameter)
                {
                    orificename = item.Value.Name;
                }
                if (item.Value.Property.Id == PropertyTypeIds.PumpRunTime)
                {
                    pumpRunTime = item.Value.Name;
                }

                if (item.Value.Type == DataType.Option || item.Value.Type == DataType.FlowDeviceType)
                {
                    OptionsList.Add(item.Value.Name, item.Value.Options);
                }
                var div = new SamplePointPropertyModel(sp.Id,item.Value.Property, (UnitsOfMeasurement)null);
                if (item.Value.Property.Id == PropertyTypeIds.OrificeDiameter)
                {
                    div.isOrifice = true;
                }
                div.SpId = SP.Id;
                div.Tooltip = item.Value.Property.Tooltip;
                Properties[item.Value.Name] = div;
            }
           

            // Second pass: stored values replace the blank models, matched through the profile
            // keyed by PropertyTypeId; values with no profile are skipped.
            foreach (var item in SP.PropertyList)
            {
                if (Config.SPP.PropertyProfiles.ContainsKey(item.PropertyTypeId))
                {
                    var p = Config.SPP.PropertyProfiles[item.PropertyTypeId];
                    Properties[p.Name] = new SamplePointPropertyModel(SP.Id, SP.ParentSecondLevelGroupId, p.Property, item, (Unit)null);
                }
            }

            // Plates are on only when a flow-device profile exists and its model reports plates.
            OBLAVIKPlates = Properties.Keys.Contains(flowdevicename) && Properties[flowdevicename].isOBLAVIKPlates;
            if (OBLAVIKPlates)
            {
                // Assumes the pipe property exists and holds a double whenever the flow device
                // reports OBLAVIK plates; otherwise the cast throws.
                var v = (double)Properties[pipename].Value;
                // The pipe value is kept to two decimals, for example 3.14159 becomes 3.14.
                Properties[pipename].PipeValue = Math.Round(v, 2);
            }


            // Each registration uses this model as recipient, and every handler compares the id it
            // receives with SP.Id, or with the parent group id for SPLoaded.
            Messenger.Default.Register<( int, string, bool)>(this, MessengerTokens.SPPropertyChanged, i => OnSPPropertyChanged(i));
            Messenger.Default.Register<(int, bool, string)>(this, MessengerTokens.SPPropertyHasError, i => OnSPPropertyHasError(i));
            Messenger.Default.Register<(int, List<Question>)>(this, MessengerTokens.EditSPQuestionsComplete, i => OnEditSPQuestionsComplete(i));
            Messenger.Default.Register<(int, List<AlarmTargetSetting>)>(this, MessengerTokens.EditAlarmComplete, i => OnEditAlarmComplete(i));
            Messenger.Default.Register<string>(this, MessengerTokens.ResetSP, i => Reset());
            Messenger.Default.Register<int>(this, MessengerTokens.BackUpSP, i => BackUp(i));

            Messenger.Default.Register<UserSettings>(this, MessengerTokens.UoMFormatChanged, (i) => OnUoMFormatChanged(i));
            Messenger.Default.Register<(int,string)>(this, MessengerTokens.SPNotSaved, i => OnSPNotsaved(i));
            Messenger.Default.Register<(int,string,object)>(this, MessengerTokens.PropagateSPChanges, i => OnPropagateSPChanges(i));
            Messenger.Default.Register<int>(this, MessengerTokens.SPLoaded, i => OnSPLoaded(i));
            Messenger.Default.Register<(int,bool)>(this, MessengerTokens.FlowDeviceChanged, i => onFlowDeviceChanged(i));
            Messenger.Default.Register<int>(this, MessengerTokens.CancelFlowDeviceChanged, i => OnCancelFlowDeviceType(i));

            // Sets the diameter limits for the unit system in use at construction.
            ChangeMinMaxDiameters();
        }

      

        private void onFlowDeviceChanged((int, bool) i)
        {
            if (SP.Id == i.Item1)
            {
                OBLAVIKPlates = i.Item2;
            }
        }

        private void OnCancelFlowDeviceType(int id)
        {
            if (SP.Id == id)
            {
                // The model sends itself so the receiver can restore the flow device type on this
                // instance.
                Messenger.Default.Send(this, MessengerTokens.UpdateFlowDeviceTypeOnCancel);
            }
        }

        /// <summary>
        /// The question list is stored in SP and also serialized to JSON into the questions
        /// property, with null fields left out.
        /// </summary>
        private void OnEditSPQuestionsComplete((int, List<Question>) i)
        {
            if(i.Item1 == SP.Id)
            {
                SP.QuestionList = i.Item2;
                Properties[questionspropertyname].Value = JsonConvert.SerializeObject(i.Item2, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                });
            }
        }
        private void OnEditAlarmComplete((int, List<AlarmTargetSetting>) i)
        {
            // Alarm edits are applied only while this point is still selected, as well as matching
            // the id.
            if (i.Item1 == SP.Id && IsSelected)
            {
                SP.ChannelAlarmList = i.Item2;
                Properties[alarmpropertyname].Value = JsonConvert.SerializeObject(i.Item2, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                });
            }
        }
        ObservableDictionary<string, SamplePointPropertyModel> SetSPProperties()
        {
            return new ObservableDictionary<string, SamplePointPropertyModel>();
        }
        private void OnSPNotsaved((int,string) i )
        {
            // The current label must also match, so a report about a label that has since changed
            // adds no error.
            if (SP.Id == i.Item1 && Label == i.Item2)
            {
                AddError(nameof(Label), "ID not saved");
            }
        }
        /// <summary>
        /// Returns the Id of the stored property value of that type, or null when SP has none.
        /// </summary>
        public int? FindPropertyIdByType(int type)
        {
            return SP.PropertyList.Find(x => x.PropertyTypeId == type)?.Id;
        }
        void OnPropagateSPChanges((int, string, object) i)
        {
            if (i.Item1 == SP.Id)
            {
                Properties[i.Item2].Propagate(i.Item3);
            }
        }
        /// <summary>
        /// The tuple carries (sample point id, property name, edited flag). Four steps run in
        /// order: orifice/pipe cross-check, pump-run-time tooltip, Modified update, then
        /// CheckSPToSave and a change notification under the property's name.
        /// </summary>
        private void OnSPPropertyChanged((int,string,bool) i)
        {
            if (isLoaded && SP != null && i.Item1 == SP.Id)
            {


                if (!string.IsNullOrEmpty(orificename) && !string.IsNullOrEmpty(pipename))
                {
                    if (i.Item2 == orificename || i.Item2 == pipename)
                    {
                        // Orifice 12 and pipe 10 add the error. Orifice 8 and pipe 10 remove it,
                        // and so does any value that fails to parse.
                        var h = double.TryParse(Properties[orificename].Value.ToString(), out var o);
                        var p = double.TryParse(Properties[pipename].Value.ToString(), out var pp);
                        if (h && p && o > pp)
                        {
                            AddError(orificename, "Orifice diameter can't be bigger than Pipe diameter");
                        }
                        else
                        {
                            RemoveError(orificename);
                        }
                    }
                }

                if(i.Item2 == pumpRunTime)
                {
                    // A run time of 0 puts the warning tooltip on every pump-run-time profile, any
                    // other number clears it, and an unparsable value leaves it unchanged.
                    if(int.TryParse(Properties[pumpRunTime].Value.ToString(), out var r))
                    {
                        foreach (var item in Config.SPP.PropertyProfiles)
                        {
                            if (item.Value.Property.Id == PropertyTypeIds.PumpRunTime)
                            {
                                Properties[item.Value.Name].Tooltip = (r == 0) ? OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources.PumpWarningMessage : null;
                            }
                        }
                    }
                }

                if (i.Item3)
                {
                    if (!Modified.Contains(i.Item2))
                    {
                        Modified.Add(i.Item2);
                    }
                }
                else
                {
                    Modified.Remove(i.Item2);
                }
                Messenger.Default.Send("", MessengerTokens.CheckSPToSave);
                RaisePropertyChanged(i.Item2);
            }
        }

        private void OnSPLoaded(int i)
        {
            // This compares against the parent group id, so one SPLoaded message marks every point
            // in that group as loaded.
            if(SP != null &&  i == SP.ParentSecondLevelGroupId)
            {
                isLoaded = true;
            }
        }

        private void OnSPPropertyHasError((int,bool,string) i )
        {
            if (SP != null && i.Item1 == SP.Id)
            {
                // A false flag reports an error and adds the name; true clears it.
                if (!i.Item2)
                {
                    if (!ErrorProperties.Contains(i.Item3))
                    {
                        ErrorProperties.Add(i.Item3);
                    }
                }
                else
                {
                    ErrorProperties.Remove(i.Item3);
                }
            }
        }

        public void SetLabelMask(string mask)
        {
            labelmask = mask;
        }

        public SamplePoint GetSamplePoint()
        {
            // PropertyList is rebuilt from the property models and the same SP instance is
            // returned, so the caller holds the working copy.
            SP.PropertyList.Clear();
            foreach (var item in Properties.Values)
            {
                SP.PropertyList.Add(item.GetPropertyValue());
            }
            return SP;
        }

        public void SetNewId(int result)
        {
            // The property models' SpId must follow the new id, because they were built with the
            // old one.
            SP.Id = result;
            foreach (var item in Properties.Values)
            {
                item.SpId = result;
            }
        }
        /// <summary>
        /// Properties edited locally keep their value; all others take the value of the same
        /// PropertyTypeId from sp, if present. The given sp then becomes the saved state.
        /// </summary>
        public void SyncValue(SamplePoint sp)
        {
            foreach (var item in Properties.Values)
            {
                if (!Modified.Contains(item.Name))
                {
                    var prop = item.GetPropertyValue();
                    var v = sp.PropertyList.Where(x => x.PropertyTypeId == prop.PropertyTypeId).FirstOrDefault();
                    if (v != null)
                    {
                        item.SyncValue(v.Value);
                    }
                }
            }
            SP_backup = sp;
        }
    }
}
