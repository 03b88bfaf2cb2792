/*
 * Wraps a SamplePointModel for editing and runs its own validation for the view through
 * INotifyDataErrorInfo. Changes to the model's sample point type narrow the flow device options,
 * and changes to the flow device type decide whether pipe and orifice diameters are required,
 * clearing them to 0 when they are not. A dictionary of named rules is run in full by
 * CheckIsValid, and each result is written into a shared error dictionary, merged with errors
 * supplied from outside through UpdateExternalErrors. MvvmLight messages let other code trigger a
 * cancel-undo or a validity check, and each instance acts only when the message's id matches its
 * own model.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Extensions.DependencyInjection;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class SamplePointViewModel : ViewModelBase, INotifyDataErrorInfo
    {
        /// <summary>
        /// The wrapped model; most public members forward straight to it, so reads and writes go to
        /// the model rather than to a copy.
        /// </summary>
        private SamplePointModel value;
        /// <summary>
        /// Options shown for the flow device type, possibly a filtered and reordered subset of the
        /// model's full option list.
        /// </summary>
        private List<SamplePointTypeOption> flowDeviceTypeOptions;
        private bool pipeDiemeterIsRequired;
        private bool orficePlateIsRequired;
        private bool showFullDeviceTypesList;

        /// <summary>
        /// These names serve both as keys into Properties and as the PropertyName values matched in
        /// OnValueChanged.
        /// </summary>
        private const string OrificeName = "OrificeDiameter";
        private const string PipeName = "PipeDiameter";
        private const string PumpRunTimeName = "PumpRunTime";
        private const string SamplePointTypeName = "SamplePointType";
        private const string LatitudeName = "Latitude";
        private const string LongitudeName = "Longitude";
        private const string FlowDeviceTypeName = "FlowDeviceType";
        private const string OBLAVIKPlatesName = "OBLAVIKPlates";
        public const string LabelName = "Label";

        /// <summary>
        /// Ids compared against property values: ProbeId and SamplePortId against the sample point
        /// type, the rest against the flow device type, so Acculflo20VId sharing the number 2 with
        /// ProbeId never clashes.
        /// </summary>
        private const int ProbeId = 2;
        private const int SamplePortId = 3;
        private const int NoFlowId = -1;
        private const int OrficePlateId = 6;
        private const int PitotTubeId = 7;
        private const int UserInputId = 8;
        private const int OrficePlateWsId = 9;
        private const int OrficePlateSsId = 15;
        private const int AnemometerId = 10;
        private const int BtTmFmId = 12;
        private const int OblavikOrficePlateId = 13;
        private const int Acculflo15VId = 0;
        private const int Acculflo15HId = 1;
        private const int Acculflo20VId = 2;
        private const int Acculflo20HId = 3;
        private const int Acculflo30VId = 4;
        private const int Acculflo30HId = 5;
        private const int Acculflo10VId = 11;

        public SamplePointModel Value => value;

        /// <summary>
        /// Keyed by bare property name; the rules read the current values from the view model
        /// itself rather than relying on their argument, which CheckIsValid passes as null when the
        /// key is missing from Properties.
        /// </summary>
        Dictionary<string, Func<SamplePointPropertyModel, string>> validationRules = new Dictionary<string, Func<SamplePointPropertyModel, string>>();
        /// <summary>
        /// Errors supplied from outside are kept apart from rule results so that each validation
        /// run, which rebuilds rule results, can merge them again instead of losing them.
        /// </summary>
        Dictionary<string, List<string>> _externalErrors = new Dictionary<string, List<string>>();

        /// <summary>
        /// Holds the current errors under the bound key form (for example
        /// Properties["PipeDiameter"] or Label); a key is present only while it has errors, which
        /// is what HasErrors and CheckIsValid count.
        /// </summary>
        Dictionary<string, List<string>> _validationErrors = new Dictionary<string, List<string>>();

        public SamplePointViewModel(SamplePointModel s)
        {
            value = s;
            // The stored label is captured only for points that already exist; a new point leaves
            // LabelFromDB null.
            if (!value.IsNew)
                LabelFromDB = Label;

            //Need to replicate handling of visible stuff in view model to allow for data validation.
            validationRules.Add(LabelName, (val) => CheckLabel(val));
            validationRules.Add(SamplePointTypeName, (val) => CheckSPType(val));
            validationRules.Add(PipeName, (val) => CheckPipe(val));
            validationRules.Add(OrificeName, (val) => CheckOrifice(val));
            // Latitude and Longitude share one rule; CheckGpsLocation contains no await, so its
            // task is already complete and Result does not block.
            validationRules.Add(LatitudeName, (val) => CheckGpsLocation(val).Result);
            validationRules.Add(LongitudeName, (val) => CheckGpsLocation(val).Result);

            // Options and diameter flags are derived once from the initial values before the
            // change handler is attached, so this first derivation does not pass through
            // OnValueChanged.
            UpdateFlowDeviceType(Value);
            UpdatePipeAndOrfice(Value);
            Value.PropertyChanged += OnValueChanged;


            // Every instance receives these messages; the handlers compare ids, so only the view
            // model of the matching sample point reacts.
            Messenger.Default.Register<SamplePointModel>(this, MessengerTokens.UpdateFlowDeviceTypeOnCancel,
                model => UndoChangesOnCancel(model));

            Messenger.Default.Register<int>(this, MessengerTokens.CheckIsValidSamplePoint,
                id => CheckModifiedSamplePointIsValid(id));
        }

        private void UndoChangesOnCancel(SamplePointModel model)
        {
            // The flags and options are recomputed from the model carried by the message; a null
            // model never matches a non-null Value.
            if (Value?.Id == model?.Id)
            {
                UpdateFlowDeviceType(model);
                UpdatePipeAndOrfice(model);
                RaisePropertyChanged(OBLAVIKPlatesName);
            }
        }

        /// <summary>
        /// These are lists of valid options for the sample point (e.g. constant read back sources)
        /// </summary>
        public ObservableDictionary<string, List<SamplePointTypeOption>> OptionsList
        {
            get { return Value.OptionsList; }
            set { Value.OptionsList = value; }
        }

        public List<SamplePointTypeOption> FlowDeviceTypeOptions
        {
            get { return flowDeviceTypeOptions; }
            set { 
                Set(ref flowDeviceTypeOptions, value);
            }
        }

        public double MaxDiameter => Value.MaxDiameter;
        public double MinDiameter => Value.MinDiameter;
        public bool IsSelected { get { return Value.IsSelected; } set { Value.IsSelected = value; } }
        public bool ToSave => Value.ToSave;
        public bool IsNew => Value.IsNew;
        public int Order { get { return Value.Order; } set { Value.Order = value; } }
        public ObservableDictionary<string, SamplePointPropertyModel> Properties { get { return Value.Properties; } set { Value.Properties = value; } }
        public RelayCommand EditAlarms => Value.EditAlarms;
        public RelayCommand EditQuestions => Value.EditQuestions;
        public bool OBLAVIKPlates => Value.OBLAVIKPlates;
        public string Label { get { return Value.Label; } set { Value.Label = value; } }
        /// <summary>
        /// Subscribing here subscribes directly to the model's PropertyChanged, so handlers see the
        /// model as sender.
        /// </summary>
        public event PropertyChangedEventHandler SamplePointChanged
        {
            add { Value.PropertyChanged += value; }
            remove { Value.PropertyChanged -= value; }
        }

        /// <summary>
        /// Each read runs the full validation, so it can also raise ErrorsChanged and change
        /// HasErrors as a side effect.
        /// </summary>
        public bool IsValid => CheckIsValid();

        public event EventHandler<System.ComponentModel.DataErrorsChangedEventArgs> ErrorsChanged;

        void RaiseErrorsChanged(string propertyName)
        {
            // HasErrors and AllErrorsMessage are recomputed from the error dictionary, so bindings
            // to them are told to refresh along with ErrorsChanged.
            ErrorsChanged?.Invoke(this, new System.ComponentModel.DataErrorsChangedEventArgs(propertyName));
            RaisePropertyChanged("HasErrors");
            RaisePropertyChanged("AllErrorsMessage");
        }

        public bool ShouldValidate(string propertyName)
        {
            return validationRules.ContainsKey(propertyName);
        }

        public IEnumerable GetErrors(string propertyName)
        {
            // A null or empty key returns every error, so a whole-object query sees all
            // messages; an unknown key returns no errors.
            if (string.IsNullOrEmpty(propertyName))
                return GetAllErrorsList();
            if (!_validationErrors.ContainsKey(propertyName))
                return new List<string>();
            return _validationErrors[propertyName];
        }

        public bool HasErrors
        {
            get
            {
                // True whenever any key is stored; if reading the count throws, errors are
                // assumed.
                try { return _validationErrors.Count > 0; }
                catch { }
                return true;
            }
        }

        public string AllErrorsMessage
        {
            get
            {
                try
                {
                    // Joins every message across all keys, one per line, with no leading break:
                    // errors {"A"} and {"B","C"} give "A", "B" and "C" on three lines; no errors
                    // gives an empty string.
                    if (_validationErrors.Any())
                    {
                        StringBuilder sb = new StringBuilder();
                        bool firstIteration = true;
                        foreach (var errors in _validationErrors.Values)
                            foreach (var error in errors)
                            {
                                sb.AppendFormat("{0}{1}", firstIteration ? string.Empty : Environment.NewLine, error);
                                if (firstIteration)
                                    firstIteration = false;
                            }
                        return sb.ToString();
                    }
                }
                catch { }
                return string.Empty;
            }
        }

        public bool PipeDiemeterIsRequired
        {
            get { return pipeDiemeterIsRequired; }
            set { Set(ref pipeDiemeterIsRequired, value); }
        }

        public bool OrficePlateIsRequired
        {
            get { return orficePlateIsRequired; }
            set { Set(ref orficePlateIsRequired, value); }
        }

        public bool OrficePlateCanBeZero
        {
            get
            {
                // True only for the Oblavik orifice plate, the one device where an orifice
                // diameter of 0 is accepted.
                return ConvertIntObjectToLong(Value.Properties[FlowDeviceTypeName].Value) == OblavikOrficePlateId;
            }
        }
        
        public bool ShowFullDeviceTypesList
        {
            get { return showFullDeviceTypesList; }
            set { Set(ref showFullDeviceTypesList, value); }
        }

        public string LabelFromDB
        {
            get;
            protected set;
        }

        #region Common Functions
        public SamplePoint GetSamplePoint() => Value.GetSamplePoint();
        public void SetNewId(int result)
        {
            Value.SetNewId(result);
        }
        public void SyncValue(SamplePoint sp)
        {
            Value.SyncValue(sp);
        }
        public void SetLabelMask(string mask)
        {
            Value.SetLabelMask(mask);
        }
        public int? FindPropertyIdByType(int type)
        {
            return Value.FindPropertyIdByType(type);
        }

        bool TryConvertDoubleObject(object value, out double converted)
        {
            // Doubles and floats convert directly; anything else goes through its string form, so
            // a boxed int 5 becomes "5" and then 5.0. On failure the result is NaN and false.
            if (value is double || value is float)
            {
                converted = Convert.ToDouble(value);
                return true;
            }
            else if (double.TryParse(value is string ? value as string : value.ToString(), out var convertedDouble))
            {
                converted = convertedDouble;
                return true;
            }
            converted = double.NaN;
            return false;
        }

        List<string> GetAllErrorsList()
        {
            List<string> errorsList = new List<string>();
            foreach (List<string> errors in _validationErrors.Values)
                errorsList.AddRange(errors);
            return errorsList;
        }

        #endregion

        #region SamplePointParams checking

        string CheckSPType(SamplePointPropertyModel valueForChecking)
        {
            return string.Empty;
        }

        string CheckLabel(SamplePointPropertyModel valueForChecking)
        {
            // The Label property is checked, not the argument: an empty label fails, and so does
            // any label still containing a '.', for example "AB..".
            if (string.IsNullOrEmpty(Label))
                return Resources.IDIdentifierCantBeEmptyMessage;
            else if (Label.Contains('.'))
                return Resources.IdIdentifierShouldBeFullyFilledMessage;
            else
                return string.Empty;
        }

        string CheckPipe(SamplePointPropertyModel valueForChecking)
        {
            // Only checked while a pipe diameter is required; otherwise any value passes.
            if (PipeDiemeterIsRequired)
            {
                if (!TryConvertDoubleObject(Properties[PipeName].Value, out var pipeValue))
                    return Resources.IncorrectPipeDiameterMessage;
                if (pipeValue <= 0)
                    return Resources.PipeDiameterMustBeMoreZeroMessage;

                // With both diameters required, pipe 50 and orifice 50 give the orifice message
                // here; ValidateField does not exempt that message under the pipe key, so it shows
                // on the pipe field.
                if (OrficePlateIsRequired
                    && TryConvertDoubleObject(Properties[OrificeName].Value, out var orficeValue)
                    && pipeValue <= orficeValue)
                    return Resources.OrficeMustLessPipeMessage;
            }
            return string.Empty;
        }

        async Task<string> CheckGpsLocation(SamplePointPropertyModel valueForChecking)
        {
            var mainWindowViewModel = App.ServiceProvider.GetService(typeof(MainWindowViewModel)) as MainWindowViewModel;
            if (mainWindowViewModel != null)
            {
                // The stored setting "All" maps to All, "Off" to Off, and any other string to
                // Manual.
                GPSLocation gpsLocationProfileSetting = value.Config.UserSettings.GPSLocation == "All"
                    ? GPSLocation.All
                    : (value.Config.UserSettings.GPSLocation == "Off" ? GPSLocation.Off : GPSLocation.Manual);

                if (gpsLocationProfileSetting == GPSLocation.Off)
                {
                    // Matching is case-insensitive, and a missing key gives a default pair whose
                    // property is null, which the check below treats as absent.
                    KeyValuePair<string, SamplePointPropertyModel>? gpsLongitude = Properties?.FirstOrDefault(p => p.Key.Equals("longitude", StringComparison.OrdinalIgnoreCase));
                    KeyValuePair<string, SamplePointPropertyModel>? gpsLatitude = Properties?.FirstOrDefault(p => p.Key.Equals("latitude", StringComparison.OrdinalIgnoreCase));

                    if (gpsLongitude?.Value?.Value != null && gpsLatitude?.Value.Value != null)
                    {
                        double.TryParse(gpsLongitude.Value.Value.Value.ToString(), out var lonValue);
                        double.TryParse(gpsLatitude.Value.Value.Value.ToString(), out var latValue);

                        // With GPS off, coordinates that fail to parse count as 0, so only a
                        // nonzero longitude or latitude, such as 0 and 12.5, triggers the message.
                        if (lonValue != 0 || latValue != 0)
                        {
                            return Resources.EnableGPSLocationMessageOff;
                        }
                    }
                }

                if (gpsLocationProfileSetting == GPSLocation.Manual)
                {
                    // In manual mode the message stands unless a connected instrument reports GNSS
                    // installed and its GNSSEnabled value is true.
                    var message = Resources.EnableGPSLocationMessageManualDeviceNotConnected;
                    if (mainWindowViewModel.Service is ConnectedInstrumentsService sr && sr.ConnectedInstruments.Any()
                        && mainWindowViewModel.InstrumentConfiguration != null
                        && mainWindowViewModel.InstrumentConfiguration.ContainsKey(ConfigurationId.GNSSInstalled))
                    {
                        mainWindowViewModel.InstrumentConfiguration.TryGetValue(ConfigurationId.GNSSEnabled, out var samplePointGPS);
                        if (samplePointGPS is object && (bool)samplePointGPS.Value)
                        {
                            message = string.Empty;
                        }
                    }

                    return message;
                }
            }

            // GPS mode All, or no resolvable main window view model, passes without a message.
            return string.Empty;
        }

        string CheckOrifice(SamplePointPropertyModel valueForChecking)
        {
            if (OrficePlateIsRequired)
            {
                if (!TryConvertDoubleObject(Properties[OrificeName].Value, out var orficeValue))
                    return Resources.IncorrectOrficeDiameterMessage;
                // Zero or negative is rejected except for the Oblavik orifice plate.
                if (orficeValue <= 0 && !OrficePlateCanBeZero)
                    return Resources.OrficeDiameterMustBeMoreZeroMessage;
                if (TryConvertDoubleObject(Properties[PipeName].Value, out var pipeValue) && pipeValue <= orficeValue)
                    return Resources.OrficeMustLessPipeMessage;
            }
            return string.Empty;
        }
        #endregion

        /// <summary>
        /// Perform validation for one property
        /// </summary>
        /// <param name="valueForChecking"></param>
        /// <param name="propertyKey"></param>
        void ValidateField(SamplePointPropertyModel valueForChecking, string propertyKey, bool isProperty)
        {
            // The indexer throws for a key with no rule; CheckIsValid only passes keys taken from
            // validationRules.
            var validationFunc = validationRules[propertyKey];
            // Keys found in Properties are stored in indexer-path form, for example
            // Properties["Latitude"], so they match the binding path; others keep the bare name.
            var realPropertyKey = isProperty ? $"Properties[\"{propertyKey}\"]" : propertyKey;

            string validationResult = validationFunc(valueForChecking);
            bool raishErrorsChanged = false;

            if (validationResult != string.Empty)
            {
                //Orfice is exception. It can be less than pipe if user set this value through settings file.
                var orfiiceIsException = propertyKey == OrificeName && validationResult == Resources.OrficeMustLessPipeMessage;
               
                // Both GPS messages are dropped under the Longitude key, so a GPS error from the
                // shared rule is recorded once, under Latitude.
                var gpsOffValidationOk = propertyKey == LongitudeName
                                         && validationResult == Resources.EnableGPSLocationMessageOff;
               
                var gpsManualDeviceNotConnectedValidationOk = propertyKey == LongitudeName
                                         && validationResult == Resources.EnableGPSLocationMessageManualDeviceNotConnected;

                // An exempted message clears any earlier error for the key instead of storing a
                // new one, so it never blocks validity.
                if (orfiiceIsException || gpsOffValidationOk || gpsManualDeviceNotConnectedValidationOk)
                {
                    raishErrorsChanged = RemoveExistingError(realPropertyKey);
                }

                if (!orfiiceIsException && !gpsOffValidationOk && !gpsManualDeviceNotConnectedValidationOk)
                {
                    raishErrorsChanged = true;
                    // The rule result replaces the whole list, which also drops external messages
                    // appended on an earlier run before they are merged again below.
                    _validationErrors[realPropertyKey] = new List<string> { validationResult };
                }
            }
            else
            {
                raishErrorsChanged = RemoveExistingError(realPropertyKey);
            }


            // External errors are merged on every validation run. When no rule error exists, a
            // copy of the external list is stored.
            if (_externalErrors.ContainsKey(realPropertyKey))
            {
                // Because a failing rule creates a fresh list each run, appending here does not
                // pile up copies across runs; the change event is raised even when the external
                // list has become empty.
                if (_validationErrors.ContainsKey(realPropertyKey))
                    _validationErrors[realPropertyKey].AddRange(_externalErrors[realPropertyKey]);
                else if (_externalErrors[realPropertyKey].Any())
                    _validationErrors[realPropertyKey] = new List<string>(_externalErrors[realPropertyKey]);
                raishErrorsChanged = true;
            }

            if (raishErrorsChanged)
                RaiseErrorsChanged(realPropertyKey);
        }

        /// <summary>
        /// Reports whether a key was actually removed, so callers raise ErrorsChanged only when
        /// something changed.
        /// </summary>
        bool RemoveExistingError(string realPropertyKey)
        {
            var removed = false;
            if (_validationErrors.ContainsKey(realPropertyKey))
            {
                removed = true;
                _validationErrors.Remove(realPropertyKey);
            }

            return removed;
        }

        /// <summary>
        /// Methot for external error update like backend checking.
        /// </summary>
        /// <param name="propertyKey">Name of checkig property</param>
        /// <param name="message">Message</param>
        /// <param name="addOrRemove">True - add, False - remove</param>
        /// <param name="isProperty">For properties of handled in ViewModel (Like NameLabel) use false</param>
        public void UpdateExternalErrors(string propertyKey, string message, bool addOrRemove, bool isProperty)
        {
            var realPropertyKey = isProperty ? $"Properties[\"{propertyKey}\"]" : propertyKey;
            // Only the external store changes here; no event is raised, and the message appears or
            // disappears on the next ValidateField for that key.
            var externalKeyExist = _externalErrors.ContainsKey(realPropertyKey);
            
            // A message already present is not added twice; removing deletes every equal copy but
            // keeps the key, even with an empty list.
            var externalErrorsContainsMessage = externalKeyExist ? _externalErrors[realPropertyKey].Contains(message) : false;

            if (addOrRemove)
            {
                if (!externalErrorsContainsMessage)
                {
                    var property = externalKeyExist ? _externalErrors[realPropertyKey] : new List<string>();
                    property.Add(message);
                    _externalErrors[realPropertyKey] = property;
                }
            }
            else if (!addOrRemove && externalErrorsContainsMessage)
                    _externalErrors[realPropertyKey].RemoveAll(x => x.Equals(message));
        }


        /// <summary>
        /// Is here only for visual settings of current control.
        /// Checking have to be performed in ValidateField method
        /// </summary>
        public void CheckFieldWithInitialState()
        {
            // Its boolean result is dropped; only the stored errors and the events raised matter.
            CheckIsValid();
        }

        void CheckModifiedSamplePointIsValid(int id)
        {
            if (Value?.Id == id)
                CheckIsValid();
        }

        void SetSaved(int id)
        {
            if(Value?.Id == id)
                LabelFromDB = Label;
        }

        bool CheckIsValid()
        {
            // Every rule runs on each call, so a change to one field also refreshes cross-field
            // errors such as the pipe and orifice comparison.
            foreach (var prop in validationRules)
            {
                var containsKey = Properties.ContainsKey(prop.Key);
                ValidateField(containsKey ? Properties[prop.Key] : null, prop.Key, containsKey);
            }
            // Exempted messages are never stored, so they do not count against validity.
            return _validationErrors.Count == 0;
        }

        void OnValueChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sample point type drives the option list and the flow device type drives the
            // diameter flags; the other three names are raised again on this view model so
            // bindings to its forwarding getters update.
            var model = sender as SamplePointModel;
            if (model != null)
            {
                //If sample point type change, different Flow device type set
                if (e.PropertyName == SamplePointTypeName)
                {
                    UpdateFlowDeviceType(model);
                }
                else if (e.PropertyName == FlowDeviceTypeName)
                {
                    UpdatePipeAndOrfice(model);
                }
                else if (e.PropertyName == OBLAVIKPlatesName)
                {
                    RaisePropertyChanged(OBLAVIKPlatesName);
                }
                else if (e.PropertyName == nameof(model.MinDiameter))
                {
                    RaisePropertyChanged(nameof(model.MinDiameter));
                }
                else if (e.PropertyName == nameof(model.MaxDiameter))
                {
                    RaisePropertyChanged(nameof(model.MaxDiameter));
                }
            }
        }


        void UpdatePipeAndOrfice(SamplePointModel model)
        {
            // Values that are not an int or long are ignored, leaving the flags and diameters as
            // they were.
            if (model.Properties[FlowDeviceTypeName].Value is int || model.Properties[FlowDeviceTypeName].Value is long)
            {
                var value = ConvertIntObjectToLong(model.Properties[FlowDeviceTypeName].Value);

                //No flow and Acculflo devices set pipe dimeter and orfice drameter to 0.
                if (value == NoFlowId || value == Acculflo10VId
                    || value == Acculflo15HId || value == Acculflo15VId || value == Acculflo20HId
                    || value == Acculflo20VId || value == Acculflo30HId || value == Acculflo30VId)
                {
                    // No flow and every Acculflo id need neither diameter, so both are forced to 0
                    // to keep old values from failing validation.
                    PipeDiemeterIsRequired = false;
                    OrficePlateIsRequired = false;
                    this.Properties[PipeName].Value = 0;
                    this.Properties[OrificeName].Value = 0;
                }
                else
                {
                    PipeDiemeterIsRequired = true;
                    // For example, flow device 6 requires both diameters, while 7 requires only
                    // the pipe and its orifice is cleared to 0.
                    OrficePlateIsRequired = value == OrficePlateId || value == OrficePlateWsId || value == OblavikOrficePlateId || value == OrficePlateSsId;

                    if (!OrficePlateIsRequired)
                        this.Properties[OrificeName].Value = 0;
                }
            }
        }


        void UpdateFlowDeviceType(SamplePointModel model)
        {
            if (model.Properties[SamplePointTypeName].Value is int || model.Properties[SamplePointTypeName].Value is long)
            {
                // Values that are not an int or long leave the current options untouched.
                var value = ConvertIntObjectToLong(model.Properties[SamplePointTypeName].Value);

                //Probe
                if (value == ProbeId)
                {
                    ConvertIntObjectToLong(this.Properties[FlowDeviceTypeName].Value);
                    // Probe points get four options ordered Pitot tube, user input, anemometer, no
                    // flow; OrderBy keeps the source order among equal keys.
                    FlowDeviceTypeOptions = OptionsList[FlowDeviceTypeName]
                        .Where(x => x.id == PitotTubeId || x.id == AnemometerId || x.id == UserInputId || x.id == NoFlowId)
                        .OrderBy(x => x.id == PitotTubeId ? 0 : (x.id == UserInputId ? 1 : (x.id == AnemometerId ? 2 : (x.id == NoFlowId ? 3 : 4)))).ToList();
                }
                //SamplePort
                else if (value == SamplePortId)
                {
                    // Sample ports get six options ordered Pitot tube, user input, anemometer,
                    // then the three orifice plates; any other type gets the model's full list
                    // itself.
                    FlowDeviceTypeOptions = OptionsList[FlowDeviceTypeName]
                        .Where(x => x.id == PitotTubeId || x.id == AnemometerId || x.id == UserInputId || x.id == OrficePlateId || x.id == OrficePlateWsId || x.id == OrficePlateSsId)
                        .OrderBy(x => x.id == PitotTubeId ? 0 : (x.id == UserInputId ? 1 : (x.id == AnemometerId ? 2 : (x.id == OrficePlateId ? 3 : (x.id == OrficePlateWsId ? 4 : (x.id == OrficePlateSsId ? 5 : 6)))))).ToList();
                }
                //Other sample point types have full set of flow devices. 
                else
                    FlowDeviceTypeOptions = OptionsList[FlowDeviceTypeName];
            }
        }

        long ConvertIntObjectToLong(object valueForConversion)
        {
            // An int is widened; any other value is unboxed as long, so a boxed type other than
            // int or long makes the cast throw.
            return valueForConversion is int ? (int)valueForConversion : (long)valueForConversion;
        }
    }
}
