/*
 * Wraps one AlarmTargetSetting as an editable row holding a channel, a trigger rule, a type and
 * one or two thresholds. The thresholds are edited as text in Value1 and Value2. Each setter marks
 * the row dirty and calls ValidateAlarmValues, which parses the text, copies the parsed numbers
 * into the setting and records per-field errors. A second set of checks reads the stored numbers.
 * Validate stops at the first failing check and leaves its reason in Message, while
 * PerformValidation runs the checks and records errors per field. Duplicate-channel detection asks
 * other parts of the program through the messenger. BackUp and Reset keep and restore a copy of
 * the setting.
 */
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class AlarmTargetViewModel : ModelBase
    {
        /// <summary>
        /// Channel id 0 means no channel is chosen: Name shows a placeholder and CheckChannel
        /// fails.
        /// </summary>
        private const int unselectedChanel = 0;
        /// <summary>
        /// These property names are the keys for error entries and change notifications, and they
        /// must match the bound property names.
        /// </summary>
        private const string NameConst = "ChannelId";
        private const string Value1Const = "Value1";
        private const string Value2Const = "Value2";
        private const string RuleConst = "Rule";
        private const string RuleTypeConst = "RuleType";
        /// <summary>
        /// Copy of the setting made by BackUp and restored by Reset; it stays null until BackUp
        /// runs.
        /// </summary>
        private AlarmTargetSetting value_backup;

        private bool isDirty;

        public bool IsDirty
        {
            get => isDirty;
            set => Set(ref isDirty, value);
        }

        /// <summary>
        /// Only the parameterless constructor sets this to true; the constructor taking a rule
        /// leaves the default false.
        /// </summary>
        public bool IsNew { get; set; }

        private bool isSelected;

        public bool IsSelected
        {
            get => isSelected;
            set => Set(ref isSelected, value);
        }

        private AlarmTargetSetting value;

        /// <summary>
        /// The setter raises notifications even when the same instance is assigned. It also
        /// notifies ChannelId and Name, which both read through Value, but it neither rebuilds the
        /// text fields nor sets IsDirty.
        /// </summary>
        public AlarmTargetSetting Value
        {
            get => value;
            set
            {
                this.value = value;
                RaisePropertyChanged("Value");
                RaisePropertyChanged(NameConst);
                RaisePropertyChanged("Name");
            }
        }

        public int ChannelId
        {
            get => Value.ChannelId;
            set
            {
                // Only a real change marks the row dirty, so reselecting the current channel
                // leaves IsDirty as it was.
                if (Value.ChannelId != value)
                {
                    Value.ChannelId = value;
                    IsDirty = true;
                    RaisePropertyChanged(NameConst);
                    RaisePropertyChanged(NameConst);
                    RaisePropertyChanged("Name");
                }
            }
        }

        private string value1;

        public string Value1
        {
            get => value1;
            set
            {
                // Assigning identical text does nothing, so it neither marks the row dirty nor
                // revalidates.
                if (value1 != value)
                {
                    value1 = value;
                    IsDirty = true;
                    ValidateAlarmValues();
                    RaisePropertyChanged(Value1Const);
                }
            }
        }

        private string value2;

        public string Value2
        {
            get => value2;
            set
            {
                if (value2 != value)
                {
                    value2 = value;
                    IsDirty = true;
                    ValidateAlarmValues();
                    RaisePropertyChanged(Value2Const);
                }
            }
        }

        /// <summary>
        /// Returns true only when every check passes. For Between with Value1 "10" and Value2 "5",
        /// both parse and differ, so errors are first cleared at the else-if. The ordering check
        /// then adds an error to Value1 and the method returns false. With "5" and "10" both
        /// numbers are stored and the result is true.
        /// </summary>
        public bool ValidateAlarmValues()
        {
            bool isValid = true;
            // Value 1
            if (!float.TryParse(Value1, out float attemptValue1))
            {
                AddError(Value1Const, Properties.Resources.AlarmTargetValueInvalidNumericValue);
                isValid = false;
            }
            else
            {
                if (Value.Value1 != attemptValue1) // This is to prevent recursivity !!!
                    Value.Value1 = attemptValue1;
                _ = RemoveError(Value1Const);
            }

            // Value 2
            if (HasSecondValue)
            {
                if (!float.TryParse(Value2, out float attemptValue2))
                {
                    AddError(Value2Const, Properties.Resources.AlarmTargetValueInvalidNumericValue);
                    isValid = false;
                }
                else
                {
                    if (Value.Value2 != attemptValue2)  // This is to prevent recursivity !!!
                        Value.Value2 = attemptValue2;
                    _ = RemoveError(Value2Const);
                }

                // When a text fails to parse, TryParse sets its out value to 0, so the comparisons
                // below use 0 for that field.
                if (attemptValue1.Equals(attemptValue2))
                {
                    AddError(Value1Const, Properties.Resources.AlarmTartgetValue1Error);
                    AddError(Value2Const, Properties.Resources.AlarmTartgetValue1Error);
                    isValid = false;
                }
                else if (isValid)
                {
                    // Errors are cleared only if no parse failed, so a parse error recorded above
                    // survives.
                    _ = RemoveError(Value1Const);
                    _ = RemoveError(Value2Const);
                }
                // The ordering test runs separately from the equality branch, so equal values get
                // both errors on Value1.
                if (attemptValue1 >= attemptValue2)
                {
                    AddError(Value1Const, Properties.Resources.AlarmTartgetValue2Error);
                    isValid = false;
                }
            }
            else
            {
                // A single-value rule has no second field and no ordering to check.
                _ = RemoveError(Value2Const);
            }
            return isValid;
        }
        /// <summary>
        /// Names accepted by ShouldValidate.
        /// </summary>
        private HashSet<string> fieldsForValidation = new HashSet<string>() { NameConst, RuleConst, RuleTypeConst, Value1Const, Value2Const };

        public AlarmTargetViewModel()
        {
            // A new row starts with the Above rule, so only Value1 is needed until the rule
            // changes.
            Value = new AlarmTargetSetting() { Rule = TriggerRules.Above };
            IsNew = true;
        }

        public AlarmTargetViewModel(TriggerRules rules, ChannelCollection channelOptionsSource)
        {
            // This constructor leaves the text fields null and IsNew false.
            Value = new AlarmTargetSetting() { Rule = rules };
            ChannelOptionsSource = channelOptionsSource;
        }

        public AlarmTargetViewModel(AlarmTargetSetting v, ChannelCollection chs)
        {
            ChannelOptionsSource = chs;
            Value = v;
            // The text fields are filled after Value is set so HasSecondValue can see the rule. A
            // null stored number is shown as "0.00". The fields are filled directly, not through
            // the setters, so the rounded text is not parsed back into the stored values.
            value1 = v.Value1.GetValueOrDefault().ToString("F");
            if (HasSecondValue)
            {
                value2 = v.Value2.GetValueOrDefault().ToString("F");
            }
            IsNew = false;
            try
            {
                // A channel found in the options gets a backup. An unknown channel, or a failing
                // lookup, is reset to 0 so the user must pick again; such a row has no backup, and
                // Reset keeps its current setting.
                if (chs.Where(f => f.Id == Value.ChannelId).Any())
                {
                    BackUp();
                }
                else
                {
                    Value.ChannelId = unselectedChanel;
                }
            }
            catch (Exception)
            {
                Value.ChannelId = unselectedChanel;
            }
            // IsDirty is cleared last to mark a freshly loaded row as unchanged.
            IsDirty = false;
        }

        public void BackUp()
        {
            // Only the setting is copied; the text fields are rebuilt from it on Reset.
            value_backup = Cloner<AlarmTargetSetting>.Clone(value);
        }

        public void Reset()
        {
            // Reset restores a copy of the backup, so later edits leave the backup as saved. A row
            // that never had a backup keeps its setting. The text fields show the restored values.
            Value = Cloner<AlarmTargetSetting>.Clone(value_backup) ?? Value;
            // The "F" format gives two decimals, so 12.5 is shown as "12.50". value2 is left
            // unchanged for a single-value rule.
            value1 = Value.Value1.GetValueOrDefault().ToString("F");
            if (HasSecondValue)
            {
                value2 = Value.Value2.GetValueOrDefault().ToString("F");
            }
            // Both notifications are raised here because the fields were written directly and not
            // through their setters. IsDirty is not cleared.
            RaisePropertyChanged(Value1Const);
            RaisePropertyChanged(Value2Const);
        }

        public string Name
        {
            get
            {
                // Channel 0 shows the "(Select)" placeholder.
                return Value.ChannelId == unselectedChanel ? "(Select)" : ChannelOptionsSource.Find(f => f.Id == Value.ChannelId).Name;
            }
        }

        public string TriggerRuleDescription
        {
            get
            {
                return Rule.ToString();
            }
        }
        public string TriggerTypeDescription
        {
            get
            {
                return Value.Type.ToString();
            }
        }

        /// <summary>
        /// True only for OutsideOf and Between. The value is derived from the rule, and the empty
        /// setter ignores any assignment.
        /// </summary>
        public bool HasSecondValue
        {
            get => value != null && (value.Rule == TriggerRules.OutsideOf || value.Rule == TriggerRules.Between);
            set { }
        }

        public TriggerRules Rule
        {
            get
            {
                return value.Rule;
            }
            // Changing the rule revalidates, because switching between one and two thresholds
            // changes which checks apply. HasSecondValue is notified so the second field can show
            // or hide. IsDirty is not set and the second text is not filled.
            set
            {
                this.value.Rule = value;
                ValidateAlarmValues();
                RaisePropertyChanged("HasSecondValue");
                RaisePropertyChanged(RuleConst);
            }
        }

        public AlarmTargetTypes RuleType
        {
            get
            {
                return value.Type;
            }
            set
            {
                // The type is stored and the values revalidated; IsDirty is not set here either.
                this.value.Type = value;
                ValidateAlarmValues();
                RaisePropertyChanged(RuleTypeConst);
            }
        }

        private string message;

        public string Message
        {
            get => message;
            set => Set(ref message, value);
        }

        public ChannelCollection ChannelOptionsSource { get; set; }

        /// <summary>
        /// Display texts per enum value, built on first access and shared by all rows through the
        /// static field.
        /// </summary>
        public Dictionary<TriggerRules, string> TriggerRuleDescriptions
        {
            get
            {
                triggerRuleDescriptions ??= new Dictionary<TriggerRules, string>
                    {
                        [TriggerRules.Above] = "Above",
                        [TriggerRules.Between] = "Between",
                        [TriggerRules.Below] = "Below",
                        [TriggerRules.OutsideOf] = "Outside of"
                    };
                return triggerRuleDescriptions;
            }
        }

        public Dictionary<AlarmTargetTypes, string> TriggerTypeDescriptions
        {
            get
            {
                triggerTypeDescriptions ??= new Dictionary<AlarmTargetTypes, string>
                    {
                        [AlarmTargetTypes.Alarm] = "Alarm",
                        [AlarmTargetTypes.Target] = "Target"
                    };
                return triggerTypeDescriptions;
            }
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns at the first failure, leaving that check's
        /// reason in Message. Unlike ValidateAlarmValues, it reads the numbers stored in Value
        /// rather than the text fields.
        /// </summary>
        public bool Validate()
        {
            Message = "";
            // Validate Channels
            if (!CheckChannel())
            {
                return false;
            }
            // Validate Value1
            if (!CheckValue1())
            {
                return false;
            }
            // Validate Value2
            if (!CheckValue2())
            {
                return false;
            }
            // Validate Value1 & Value2
            if (!CheckValue1and2())
            {
                return false;
            }
            // Validate Duplicated Channels
            return CheckDuplicateChannels();
        }


        private bool CheckValue2()
        {
            // For two-threshold rules the second value must exist and must not be below the first;
            // both cases set the same message. Value1 8 with Value2 3 fails, while equal values
            // pass here and are caught by CheckValue1and2.
            if (Value.Rule == TriggerRules.Between || Value.Rule == TriggerRules.OutsideOf)
            {
                if (!Value.Value2.HasValue)
                {
                    Message = Properties.Resources.SecondValueMustSpecifiedMessage;
                    return false;
                }
                if (Value.Value1 > Value.Value2 && (Value.Value1.HasValue && Value.Value2.HasValue))
                {
                    Message = Properties.Resources.SecondValueMustSpecifiedMessage;
                    return false;
                }
            }
            return true;
        }

        public void PerformValidation()
        {
            _ = Errors;
            // Each single-field check writes its reason to Message, and UpdateErrors stores that
            // text as the field's error.
            UpdateErrors(CheckChannels, NameConst);
            UpdateErrors(CheckValue1, Value1Const);
            UpdateErrors(CheckValue2, Value2Const);
            // The pair check runs only when the per-field checks leave Errors empty.
            if (string.IsNullOrEmpty(Errors))
            {
                UpdateErrors(CheckValue1and2, Value1Const, Value2Const);
            }
            RaisePropertyChanged("Errors");
        }

        public bool ShouldValidate(string fieldName)
        {
            return fieldsForValidation.Contains(fieldName);
        }

        /// <summary>
        /// Message is read after the check has run, so the recorded error is whatever text that
        /// check set.
        /// </summary>
        private void UpdateErrors(Func<bool> checkFunction, string propertyName)
        {
            if (!checkFunction())
            {
                AddError(propertyName, Message);
            }
            else
            {
                _ = RemoveError(propertyName);
            }
        }

        /// <summary>
        /// Unlike the single-field variant, this one records fixed resource texts on both fields
        /// instead of Message.
        /// </summary>
        private void UpdateErrors(Func<bool> checkFunction, string propertyName, string propertyName2)
        {
            if (!checkFunction())
            {
                AddError(propertyName, Properties.Resources.AlarmTartgetValue1Error);
                AddError(propertyName2, Properties.Resources.AlarmTartgetValue2Error);
            }
            else
            {
                _ = RemoveError(propertyName);
                _ = RemoveError(propertyName2);
            }
        }

        private bool CheckValue1()
        {
            if (!Value.Value1.HasValue)
            {
                Message = Properties.Resources.MustSpecifyNumberMessage;
                return false;
            }
            return true;
        }

        private bool CheckValue1and2()
        {
            // Compares the parsed text, not the stored numbers, so "5" and "5.00" both parse to 5
            // and fail as equal.
            if (Value.Value1.HasValue && Value.Value2.HasValue && HasSecondValue)
            {
                _ = float.TryParse(Value1, out float temp1);
                _ = float.TryParse(Value2, out float temp2);
                if (temp1.Equals(temp2))
                {
                    Message = Properties.Resources.AlarmTartgetValue1Error;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Both checks run before their results are combined. When both fail, Message holds the
        /// duplicate text, because that check runs last.
        /// </summary>
        private bool CheckChannels()
        {
            bool validChannelId = CheckChannel();
            bool noDuplicateChannelIds = CheckDuplicateChannels();
            return validChannelId && noDuplicateChannelIds;
        }

        private bool CheckChannel()
        {
            if (Value.ChannelId == unselectedChanel)
            {
                Message = Properties.Resources.MustSpecifyChanelMessage;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The tuple changes only if a registered recipient calls the callback during Send. Without
        /// a reply, or with a null list, the check passes. It fails when any returned row has this
        /// row's channel, and the success flag is not read.
        /// </summary>
        private bool CheckDuplicateChannels()
        {
            (bool success, List<AlarmTargetViewModel> response) duplicatedChannels = (false, null);
            Messenger.Default.Send(new RequestMessage<(bool success, List<AlarmTargetViewModel> response)>(response => duplicatedChannels = response), MessengerTokens.CheckDuplicateChannels);
            if (duplicatedChannels.response == null)
            {
                return true;
            }
            if (duplicatedChannels.response.FirstOrDefault(c => c.ChannelId == ChannelId) != null)
            {
                Message = Properties.Resources.DuplicatedAlarmDetectedMessage;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports whether any handler is attached to this object's PropertyChanged event.
        /// </summary>
        public bool HasPropertyChangedHandler()
        {
            return PropertyChangedHandler != null;
        }
        /// <summary>
        /// Static, so the description tables are built once and shared by every instance.
        /// </summary>
        private static Dictionary<TriggerRules, string> triggerRuleDescriptions;
        private static Dictionary<AlarmTargetTypes, string> triggerTypeDescriptions;
    }
}
