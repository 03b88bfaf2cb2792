/*
 * Wraps a Technician record for editing in a bound view: each property setter writes straight into
 * the record, marks the model dirty and raises a change notification. Validation runs per property
 * through a table of checks that return a pass flag and a message. Failures, merged with messages
 * supplied from outside, are kept per property and reported through INotifyDataErrorInfo.
 * Validation runs only when IsValid is read, never inside the setters. BeginEdit, CancelEdit and
 * EndEdit keep a snapshot for rollback, and SyncValue reuses that same snapshot field as the
 * baseline when it merges a fresh copy of the record into a locally changed one.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// Exposes the record's fields as bindable properties and implements IEditableObject, so a
    /// binding that supports it can begin, cancel and commit edits.
    /// </summary>
    public class TechnicianViewModel : ViewModelBase, IEditableObject, INotifyDataErrorInfo
    {

        /// <summary>
        /// These property names serve as keys in the rule table, in both error dictionaries and in
        /// the notifications, so nameof keeps them in step with the properties.
        /// </summary>
        public const string TechIdKey = nameof(TechId);
        public const string NameKey = nameof(Name);
        public const string TechPinKey = nameof(TechPin);

        private Technician value;
        public Technician Value { get { return value; } }


        /// <summary>
        /// Maps a property key to a check on its string value. A passing check returns true with an
        /// empty message, and a failing one returns false with the message to show. Only keys
        /// present here are validated, as ShouldValidate reports.
        /// </summary>
        private Dictionary<string, Func<string, (bool, string)>> validationRules = new Dictionary<string, Func<string, (bool, string)>>
        {
            //add validation tuples for each field listed below.
            { TechIdKey, x => !string.IsNullOrWhiteSpace(x) ? (true, string.Empty) : (false, Properties.Resources.TechnicianIdMustSpecifiedMessage)},
            { NameKey, x => !string.IsNullOrWhiteSpace(x) ? (true, string.Empty) : (false, Properties.Resources.NameMustSpecifiedMessage) },
        };

        /// <summary>
        /// _externalErrors holds messages given through UpdateExternalErrors. _validationErrors is
        /// what the view reads: ValidateField rebuilds it per key from the rule result plus the
        /// external messages, and a key stays in it only while it has at least one message.
        /// </summary>
        private Dictionary<string, List<string>> _externalErrors = new Dictionary<string, List<string>>();
        private Dictionary<string, List<string>> _validationErrors = new Dictionary<string, List<string>>();

        public TechnicianViewModel(Technician t)
        {
            value = t;
            // The PIN rule is added here rather than in the initializer because CheckTechPin is an
            // instance method, which a field initializer cannot reference.
            validationRules.Add(TechPinKey, CheckTechPin);
        }

        /// <summary>
        /// Wraps a new Technician rather than null, so the property getters always have a record to
        /// read.
        /// </summary>
        public TechnicianViewModel() : this(new Technician())
        {
        }


        /// <summary>
        /// None of the setters validates, so errors refresh only the next time IsValid is read.
        /// </summary>
        public string TechId { get => value.TechID;
            set
            {
                this.value.TechID = value;
                IsDirty = true;
                RaisePropertyChanged(TechIdKey);
            }
        }
        public string Name { get => value.Name;
            set
            {
                this.value.Name = value;
                IsDirty = true;
                RaisePropertyChanged(NameKey);
            }
        }
        public string TechPin { get => value.TechPin;
            set
            {
                this.value.TechPin = value;
                IsDirty = true;
                RaisePropertyChanged(TechPinKey);
            }
        }

        // Generic Validation method which takes a suplied validator rule and value to check, the the error properties are set if they exist
        private void ValidateField(string valueForChecking, string propertyKey)
        {
            // Tracks whether this key's errors may have changed, so ErrorsChanged fires only then.
            // Example: a valid value with no earlier error and no external entry leaves it false,
            // and nothing is raised.
            var isUpdated = false;
            //Get local validation object corresponding to property kery supplied
            var (valueIsValid, message) = validationRules[propertyKey](valueForChecking);
            if (!valueIsValid)
            {
                isUpdated = true;
                // A failed rule replaces any earlier list with a fresh one holding only its own
                // message, so repeated failures never pile up copies.
                _validationErrors[propertyKey] = new List<string> { message };
            }
            else if (_validationErrors.ContainsKey(propertyKey))
            {
                _validationErrors.Remove(propertyKey);
                isUpdated = true;

            }
            //Append existing external errors to the list if the exist
            if(_externalErrors.ContainsKey(propertyKey))
            {
                // When the rule failed, the external messages are appended after its message. When
                // it passed, they become the whole list, but only if there is at least one, so an
                // emptied external entry leaves the key absent.
                if(_validationErrors.ContainsKey(propertyKey))
                {
                    _validationErrors[propertyKey].AddRange(_externalErrors[propertyKey]);
                }
                else if (_externalErrors[propertyKey].Any())
                {
                    // The key now refers to the same list object as the external entry.
                    _validationErrors[propertyKey] = _externalErrors[propertyKey];
                }
                // Any external entry, even an empty one, counts as an update, so ErrorsChanged
                // fires on every validation of that key.
                isUpdated = true;
            }

            if (isUpdated)
            {
                RaiseErrorsChanged(propertyKey);
            }
        }

        // Method for updating the external error of a particular key if they are present
        public void UpdateExternalErrors(string propertyKey, string message, bool addOrRemowe)
        {
            // This only edits _externalErrors and raises nothing. The change shows in GetErrors
            // after the next ValidateField for this key, which runs when IsValid is read.
            var isExsisting = _externalErrors.ContainsKey(propertyKey);
            var isMessageExisting = isExsisting && _externalErrors[propertyKey].Contains(message);
            //Check if it should add or remove the supplied property error message
            if (addOrRemowe)
            {
                if (!isMessageExisting)
                {
                    // A message already listed for the key is not added again, so each external
                    // message appears at most once.
                    var messages = isExsisting ? _externalErrors[propertyKey] : new List<string>();
                    messages.Add(message);
                    _externalErrors[propertyKey] = messages;
                }
                
            } else if (isMessageExisting)
            {
                // Removal keeps the key, possibly with an empty list, which ValidateField treats
                // as having no external errors.
                _externalErrors[propertyKey].RemoveAll(x => x.Equals(message));
            }
            
            
        }


        // Custom Validaiton rule for Tech PIN
        private (bool, string) CheckTechPin(string value)
        {
            // With MustHavePin set, the PIN must be exactly four characters, each '0' to '9':
            // "0427" passes, "427" fails on length and "12a4" fails the digit check. Without it,
            // any non-blank PIN is rejected, while null, empty or whitespace passes.
            if (MustHavePin)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return (false, Properties.Resources.PinCannotBeEmptyMessage);
                }
                else if (value.Length != 4 || !IsDigitsOnly(value))
                {
                    // Show must have 4 digits only message because there is a constraint on 4 digits only
                    return (false, Properties.Resources.PinMustHave4digitsMessage);
                }
            }
            else if (!string.IsNullOrWhiteSpace(value))
            {
                return (false, Properties.Resources.CannotSetPinMessage);
            }
            return (true, string.Empty);
        }

        // Check the validaiton anytime a property changes which is set to be validated
        private bool CheckIsValid()
        {
            // Dict is used to connect the properties to the validation rule
            var validationObjPropertyDic = new Dictionary<string, Func<string>>()
            {
                {TechIdKey, () => TechId},
                {NameKey, () => Name },
                {TechPinKey, () => TechPin },
            };

            //If dirty, then run the validation for all the values since the user has changed them
            if (IsDirty)
            {
                // validationObjPropertyDic must have an entry for every key in validationRules, or
                // this lookup throws.
                foreach (var valDic in validationRules)
                {
                    ValidateField(validationObjPropertyDic[valDic.Key](), valDic.Key);
                }
            } else
            {
                // A clean model rechecks only the PIN, whose rule also depends on MustHavePin, and
                // MustHavePin can change without marking the model dirty. Errors recorded earlier
                // for other keys stay in _validationErrors and still count in the result below.
                ValidateField(TechPin, TechPinKey);
            }
  
            // Valid means that no key holds any message, so external messages also make the model
            // invalid.
            return (_validationErrors.Count == 0);
        }

        /// <summary>
        /// Language and CanEditId have no rules, so they never produce errors.
        /// </summary>
        public string Language { get => value.Language;
            set
            {
                this.value.Language = value;
                IsDirty = true;
                RaisePropertyChanged(nameof(Language));
            }
        }

        public int CanEditId { get => value.CanEditId;
            set
            {
                this.value.CanEditId = value;
                IsDirty = true;
                RaisePropertyChanged(nameof(CanEditId));
            }
        }

        private bool inEdit;
        private Technician backupCopy;
        private bool hasErrors;
        private bool isSelected;

        private bool isDirty;

        /// <summary>
        /// CheckTechPin reads this when the rule runs. Setting it raises no notification and does
        /// not mark the model dirty.
        /// </summary>
        bool mustHavePin;

        public void BeginEdit()
        {
            // A second BeginEdit during an edit is ignored, so the first snapshot survives nested
            // calls.
            if (inEdit) return;
            inEdit = true;
            // The snapshot takes ID, name, language, PIN and CanEditId so all are restored on
            // cancel.
            backupCopy = new Technician()
            {
                TechID = value.TechID,
                Name = value.Name,
                Language = value.Language,
                TechPin = value.TechPin,
                CanEditId = value.CanEditId
            };
        }
        public void CancelEdit()
        {
            if (!inEdit) return;
            inEdit = false;
            if (backupCopy != null)
            {
                // The restore goes through the property setters, so each one raises a
                // notification, and IsDirty ends up true even though the values return to the
                // snapshot.
                TechId = backupCopy.TechID;
                Name = backupCopy.Name;
                Language = backupCopy.Language;
                TechPin = backupCopy.TechPin;
                CanEditId = backupCopy.CanEditId;
                backupCopy = null;
            }
        }

        public void EndEdit()
        {
            if (!inEdit) return;
            inEdit = false;
            backupCopy = null;
            // An empty property name tells listeners that every property may have changed.
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>
        /// Each read runs validation and may raise ErrorsChanged and HasErrors notifications, so
        /// this is not a plain getter.
        /// </summary>
        public bool IsValid => CheckIsValid();
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        private void RaiseErrorsChanged(string propertyName)
        {
            // HasErrors reflects whether any key holds messages at the moment the event is raised.
            HasErrors = _validationErrors.Count > 0;

            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            RaisePropertyChanged(nameof(AllErrorsMessage));
        }


        //Check if validation shoulbe be done on supplied property
        public bool ShouldValidate(string propertyName)
        {
            return validationRules.ContainsKey(propertyName);
        }


        public IEnumerable GetErrors(string propertyName)
        {
            // A null or empty name, which INotifyDataErrorInfo uses for errors of the whole
            // object, returns null, and so does a key with no messages.
            if (string.IsNullOrEmpty(propertyName) || !_validationErrors.ContainsKey(propertyName))
                return null;

            return _validationErrors[propertyName];
        }

        public bool HasErrors
        {
            get { return hasErrors; }
            set { hasErrors = value; RaisePropertyChanged(nameof(HasErrors)); }
        }

        public string AllErrorsMessage
        {
            get
            {
                try
                {
                    // Messages are joined with line breaks, the first without a leading one: lists
                    // ["A"] and ["B","C"] give A, B and C on three lines. Any exception yields an
                    // empty string.
                    if (_validationErrors.Any())
                    {
                        var errorMessage = new StringBuilder();
                        var firstError = true;
                        foreach (var valList in _validationErrors.Values)
                        {
                            foreach (var errMessage in valList)
                            {
                                errorMessage.AppendFormat("{0}{1}", firstError ? string.Empty : Environment.NewLine, errMessage);
                                if (firstError)
                                {
                                    firstError = false;
                                }
                            }
                        }

                        return errorMessage.ToString();
                    }
                }
                catch
                {

                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Only ID, name and language are checked, so a record with only a PIN or CanEditId set
        /// still counts as empty.
        /// </summary>
        public bool IsEmpty => value.TechID == null && value.Name == null && value.Language == null;

        //Helper method fore checkim the pin number for all digits E.g Do not allow chars A-Za-z.
        static bool IsDigitsOnly(string str)
        {
            foreach (char c in str)
            {
                // Only ASCII '0' to '9' pass, so letters, signs and other digit characters fail.
                // An empty string returns true, but CheckTechPin rejects it earlier through the
                // length check.
                if (c < '0' || c > '9')
                    return false;
            }

            return true;
        }

        public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }

        public bool IsDirty
        {
            get => isDirty;
            set
            {
                // The unsaved-check message is sent only when the flag actually flips, and it is
                // sent before the new value is stored.
                if (isDirty != value)
                {
                    Messenger.Default.Send(string.Empty, MessengerTokens.CheckUnsaved);
                }
                Set(ref isDirty, value);
            }
        }

        public bool MustHavePin { get => mustHavePin; set => mustHavePin = value; }

        internal void SyncValue(Technician targetItem)
        {
            // A clean record simply takes over the new object, and a copy of it becomes the
            // baseline for later merges.
            if (!IsDirty)
            {
                // The model adopts the incoming object itself, not a copy, so later setters write
                // into targetItem.
                value = targetItem;
                backupCopy = new Technician()
                {
                    TechID = targetItem.TechID,
                    Name = targetItem.Name,
                    Language = targetItem.Language,
                    TechPin = targetItem.TechPin,
                    CanEditId = targetItem.CanEditId
                };
                this.RaisePropertyChanged(string.Empty);
            }
            else
            {
                // This is a three-way merge: a field whose local value still equals the baseline
                // takes the incoming value, and a field changed locally keeps the edit. Example:
                // baseline Name "A", local "A", incoming "B" gives "B", while local "C" stays "C".
                // TechPin is not merged, and with no baseline nothing is taken.
                if (backupCopy != null && value.Name == backupCopy.Name)
                {
                    // These writes bypass the setters, so they raise no notification and IsDirty
                    // stays set.
                    value.Name = targetItem.Name;
                }

                if (backupCopy != null && value.TechID == backupCopy.TechID)
                {
                    value.TechID = targetItem.TechID;
                }

                if (backupCopy != null && value.Language == backupCopy.Language)
                {
                    value.Language = targetItem.Language;
                }

                if (backupCopy != null && value.CanEditId == backupCopy.CanEditId)
                {
                    value.CanEditId = targetItem.CanEditId;
                }

                // The incoming object becomes the new baseline by reference, so the next merge
                // compares against it.
                backupCopy = targetItem;
            }
        }

    }
}
