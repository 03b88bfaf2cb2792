/*
 * Holds the value of one property of one sample point for editing. Sppv is the stored record and
 * Sppv_backup is the baseline clone taken by BackUp. Setting Value validates the input, then
 * SetValue writes the storage form into Sppv and returns the form to display. While loaded is set,
 * the setter also sends messages for the error state, whether the value differs from the baseline,
 * flow-device changes and, when toPropagate is set, propagation to other points. Reset, SyncValue,
 * ChangeUomFormat and the constructors clear these flags while they write Value, so they send none
 * of those setter messages. Pipe and orifice diameters are shown in display units from value
 * lists, while storageValue keeps the storage number. Orifice models listen for pipe-diameter and
 * plate messages from the same SpId.
 */
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.MeasurementConversion;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class SamplePointPropertyModel : ModelBase
    {
        /// <summary>
        /// Flow-device value for which isOBLAVIKPlates is true.
        /// </summary>
        private const int QEDPLATE = 13;
        /// <summary>
        /// Decimal places used when diameters are converted to display units in the constructor and
        /// in ChangeUomFormat.
        /// </summary>
        private const int OrficePlateRounding = 2;
        /// <summary>
        /// Last float in storage units. ChangeUomFormat and OnPipeDiameterChanged recompute the
        /// shown value from it.
        /// </summary>
        private double storageValue;
        private bool allownull;
        public int SpId { get; set; }
        public int SecLvl { get; set; }

        /// <summary>
        /// The record that SetValue writes. GetPropertyValue hands out this same object.
        /// </summary>
        SamplePointPropertyValue Sppv;
        /// <summary>
        /// Baseline for the changed flag sent by the Value setter and the source that Reset
        /// restores from.
        /// </summary>
        SamplePointPropertyValue Sppv_backup;

        /// <summary>
        /// While false, the Value setter skips validation and every message.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// While false, the Value setter does not send PropagateSPChanges; Propagate clears it so a
        /// value received from elsewhere is not sent on again.
        /// </summary>
        private bool toPropagate = false;
        /// <summary>
        /// True only for the flow-device property when Value is non-null and converts to QEDPLATE.
        /// </summary>
        public bool isOBLAVIKPlates => Sppv.PropertyTypeId == PropertyTypeIds.FlowDeviceType && this.Value != null && Convert.ToInt32(this.Value) == QEDPLATE;
        public bool isOrifice { get; set; }
        public DataType Type { get; private set; }
        public UoM StorageUoM { get; private set; }
        private Unit DisplayUoM { get; set; }
        UnitsOfMeasurement CurrentUoMFormat;
        private object _value;
        public object Value
        {
            get { return GetValue(); }
            set
            {
                // The changed flag compares against the baseline, so an empty baseline means any
                // set counts as a change.
                bool _wasnull = false;
                if (loaded)
                {
                    // The validation result goes out with SpId and Name under SPPropertyHasError.
                    bool havetoSend = Validate(value);
                    Messenger.Default.Send((SpId, havetoSend, Name), MessengerTokens.SPPropertyHasError);

                    _wasnull = Sppv_backup == null || Sppv_backup.Value == null;


                }

                // Sppv gets the storage form; _value keeps the returned form, which GetValue hands
                // back.
                object newvalue = SetValue(value);

                Set(() => Value, ref _value, newvalue);
                if (loaded)
                {
                    if (Sppv.PropertyTypeId == PropertyTypeIds.FlowDeviceType)
                    {
                        Messenger.Default.Send((SpId, isOBLAVIKPlates), MessengerTokens.FlowDeviceChanged);
                    }
                    if (_wasnull)
                    {

                        Messenger.Default.Send((SpId, Name, _wasnull), MessengerTokens.SPPropertyChanged);
                    }
                    else
                    {

                        // Values are compared as strings; for example, a baseline of 5 and a new
                        // "5" give "5" both times, so no change is reported.
                        Messenger.Default.Send((SpId, Name, !this.Compare(Sppv_backup.Value, Sppv.Value)), MessengerTokens.SPPropertyChanged);
                    }
                    if (toPropagate)
                    {
                        Messenger.Default.Send((SpId, SecLvl, Name, Value), MessengerTokens.PropagateSPChanges);
                    }
                }


            }
        }
        private string tooltip;
        public string Tooltip { get => tooltip; set => Set(() => Tooltip, ref tooltip, value); }

        public PipeValues PipeList { get; set; }

        private double pipeValue;
        /// <summary>
        /// Setting Value first converts the diameter to storage units. The index sent is the
        /// value's position in PipeList, or -1 if it is not in the list.
        /// </summary>
        public double PipeValue
        {
            get => pipeValue;
            set
            {
                Value = value;
                Messenger.Default.Send((SpId, PipeList.IndexOf(value)), MessengerTokens.PipeDiameterChanged);
                Set(() => PipeValue, ref pipeValue, value);
            }
        }
        public string orificeValue;
        /// <summary>
        /// A typed positive number not yet in OrificeList is appended and selected; a known one
        /// selects its entry. Text that does not parse, and zero or less, only changes the text.
        /// </summary>
        public string OrificeValue
        {
            get { return orificeValue; }
            set
            {
                Set(() => OrificeValue, ref orificeValue, value);
                if (double.TryParse(orificeValue, out double v) && v > 0)
                {
                    if (!OrificeList.Contains(v))
                    {
                        OrificeList.Add(v);
                        OrificeIndex = OrificeList.Count - 1;
                    }
                    else
                    {
                        int index = OrificeList.IndexOf(v);
                        // OrificeIndex writes OrificeValue back. This check ends that loop once
                        // the index already matches.
                        if (OrificeIndex != index)
                        {
                            OrificeIndex = index;
                        }
                    }
                }
            }
        }
        public int orificeIndex;
        /// <summary>
        /// Setting the index also sets Value and the text from the chosen entry; a negative index
        /// only stores the number.
        /// </summary>
        public int OrificeIndex
        {
            get { return orificeIndex; }
            set
            {
                Set(() => OrificeIndex, ref orificeIndex, value);

                if (orificeIndex >= 0)
                {
                    this.Value = OrificeList[OrificeIndex];
                    OrificeValue = OrificeList[OrificeIndex].ToString();
                }
            }
        }
        public OrificeValues OrificeList { get; set; }
        public void Propagate(object v)
        {
            toPropagate = false;
            Value = v;
            toPropagate = true;
        }
        /// <summary>
        /// Returns the form to show and writes the storage form to Sppv, except where a branch
        /// returns early.
        /// </summary>
        private object SetValue(object value)
        {

            // An empty value (null, or "" for a number) is stored as null only when allownull is
            // set; otherwise it goes through the type rules below.
            if (allownull == true && (value is null || ((Type == DataType.Int32 || Type == DataType.Float) && Convert.ToString(value) == string.Empty)))
            {
                Sppv.Value = value;
                return value;
            }

            string v = Convert.ToString(value);
            switch (Type)
            {
                case DataType.Int32:
                    int ent;

                    // Text that is not an integer, such as "abc", returns 0 and leaves Sppv.Value
                    // as it was.
                    if (int.TryParse(v, out ent))
                    {
                        Sppv.Value = Convert.ToInt32(v);
                        return v;
                    }
                    return 0;
                case DataType.Float:
                    // Reached with null only when allownull is false; Sppv is left unchanged.
                    if (value is null) return null;
                    double num;
                    if (value.GetType() == typeof(double))
                    {
                        num = (double)value;
                    }
                    else
                    {
                        if (!double.TryParse(v, out num))
                            return 0;
                    }


                    // Only the two diameters are entered in display units and converted back to
                    // storage units; other floats are stored as entered.
                    if (Sppv.PropertyTypeId == PropertyTypeIds.OrificeDiameter || Sppv.PropertyTypeId == PropertyTypeIds.PipeDiameter)
                    {
                        double newvalue = UoMConverter.ConvertFromDisplayUnits(DisplayUoM.Id, num);
                        Sppv.Value = newvalue;
                        storageValue = newvalue;
                    }
                    else
                    {
                        Sppv.Value = num;
                        storageValue = num;
                    }


                    return value;

                case DataType.Flag:

                    Sppv.Value = value;
                    // Sppv keeps the raw value while the bool form is shown.
                    return Convert.ToBoolean(value);
                case DataType.Text:
                    Sppv.Value = value;
                    return Convert.ToString(value);
                case DataType.Option:
                case DataType.FlowDeviceType:
                    Sppv.Value = value;
                    return value;
                default:
                    Sppv.Value = value;
                    return value;

            }
        }
        /// <summary>
        /// Restores the baseline without sending Value-setter messages. Float diameters are
        /// converted back to display units; other floats are shown as stored.
        /// </summary>
        public void Reset()
        {
            toPropagate = false;
            loaded = false;
            if (Type == DataType.Float && Sppv_backup.Value != null)
            {
                double num = Convert.ToDouble(Sppv_backup.Value);

                storageValue = (double)Sppv_backup.Value;

                if (Sppv_backup.PropertyTypeId == PropertyTypeIds.PipeDiameter || Sppv_backup.PropertyTypeId == PropertyTypeIds.OrificeDiameter)

                    Value =  UoMConverter.ConvertToDisplayUnits((int)StorageUoM, num);
                else
                    Value =  num;


            }
            else
            {
                Value = Sppv_backup.Value;

            }
            // For flow devices, listeners get a cancel and then the restored plate state.
            if (Sppv.PropertyTypeId == PropertyTypeIds.FlowDeviceType)
            {

                Messenger.Default.Send(SpId, MessengerTokens.CancelFlowDeviceChanged);


                Messenger.Default.Send((SpId, isOBLAVIKPlates), MessengerTokens.FlowDeviceChanged);
            }
            loaded = true;
            toPropagate = true;
        }
        /// <summary>
        /// Applies a value without messages and then takes it as the new baseline, so it is not
        /// reported as a change.
        /// </summary>
        public void SyncValue(object value)
        {
            toPropagate = false;
            loaded = false;

            Value = value;
            if (Sppv.PropertyTypeId == PropertyTypeIds.FlowDeviceType)
            {

                Messenger.Default.Send((SpId, isOBLAVIKPlates), MessengerTokens.FlowDeviceChanged);
            }
            this.BackUp();
            loaded = true;
            toPropagate = true;
        }
        public void BackUp()
        {
            Sppv_backup = Cloner<SamplePointPropertyValue>.Clone(Sppv);
        }
        /// <summary>
        /// Null passes through; Flag and Text are converted to bool and string on every read.
        /// </summary>
        private object GetValue()
        {
            if (_value is null) return _value;
            switch (Type)
            {
                case DataType.Flag:
                    return Convert.ToBoolean(_value);
                case DataType.Text:
                    return Convert.ToString(_value);
                default:
                    return _value;
            }
        }





        private string _name;
        public string Name { get => _name; set => Set(() => Name, ref _name, value); }
        private string _format;
        public string Format { get => _format; set => Set(() => Format, ref _format, value); }
        public float? Minimum { get; set; }
        public float? Max { get; set; }
        public string Data { get; set; }

        private bool isOBLAVIKOrficePlateSP;

        public bool IsOBLAVIKOrficePlateSP { get => isOBLAVIKOrficePlateSP; set => Set(() => IsOBLAVIKOrficePlateSP, ref isOBLAVIKOrficePlateSP, value); }

        /// <summary>
        /// Sets the type and units and stamps the property ids onto sppv. It creates the diameter
        /// lists, then sets the starting Value while loaded is still false. The baseline is taken
        /// from that value, and one error message is sent after loaded is set.
        /// </summary>
        public SamplePointPropertyModel(int spid, int sec, SamplePointProperty spp, SamplePointPropertyValue sppv, Unit length)
        {
            Sppv = sppv;
            SpId = spid;
            SecLvl = sec;
            allownull = !spp.Required;


            Type = (DataType)spp.TypeId;
            StorageUoM = (UoM)spp.UomId;
            DisplayUoM = UoMConverter.GetDisplayUnitsFor((int)StorageUoM);

            sppv.PropertyTypeId = spp.Id;
            sppv.PropertyDataTypeId = spp.TypeId;

            Name = spp.Name;

            if (spp.Id == PropertyTypeIds.PipeDiameter)
            {
                PipeList = new PipeValues(spp.UomId);
            }
            if (spp.Id == PropertyTypeIds.OrificeDiameter)
            {
                OrificeList = new OrificeValues();
                Messenger.Default.Register<(int id, int index)>(this, MessengerTokens.PipeDiameterChanged, i => OnPipeDiameterChanged(i));
                Messenger.Default.Register<(int, bool)>(this, MessengerTokens.SamplePointOBLAVIKPlatesChanged, i => OnOBLAVIKPlatesChanged(i));
            }
            if (Type == DataType.Float)
            {
                // A stored null float starts at 0.
                double num = Convert.ToDouble(sppv.Value ?? 0);

                storageValue = num;

                if (sppv.PropertyTypeId == PropertyTypeIds.PipeDiameter || sppv.PropertyTypeId == PropertyTypeIds.OrificeDiameter)

                    Value = UoMConverter.ConvertToDisplayUnitsAndRound((int)StorageUoM, num, OrficePlateRounding);


                else
                    Value = num;


            }
            else
            {

                if (sppv.Value == null)
                {
                    switch (Type)
                    {
                        case DataType.Option:
                            Value = 0;
                            break;
                        case DataType.FlowDeviceType:
                            // Flowdevice with no value starts at -1, so isOBLAVIKPlates is false.
                            Value = -1;
                            break;
                        case DataType.Flag:
                            Value = default(bool);
                            break;
                        default:
                            Value = sppv.Value;
                            break;

                    }
                }
                else
                {
                    Value = sppv.Value;
                }
            }

            // Taken after the starting Value, so a fresh model reports no change until the value
            // is edited.
            BackUp();

            bool havetoSend = Validate(Value);

            loaded = true;
            toPropagate = true;
            Messenger.Default.Send((SpId, havetoSend, Name), MessengerTokens.SPPropertyHasError);



        }

        /// <summary>
        /// Every registered orifice model gets this message, so only the one with the same SpId
        /// takes it.
        /// </summary>
        private void OnOBLAVIKPlatesChanged((int id, bool v) i)
        {
            if (SpId == i.id)
            {
                IsOBLAVIKOrficePlateSP = i.v;

            }
        }

        /// <summary>
        /// Acts only for the same point when it has orifice plates. It rebuilds OrificeList for the
        /// chosen pipe entry and selects the entry within 0.001 of the stored value in display
        /// units. Otherwise it takes the nearest entry, or the first entry when the value is 0 or
        /// less. For example, with 10.0 and entries 9.5 and 10.2, it picks 10.2.
        /// </summary>
        private void OnPipeDiameterChanged((int id, int index) i)
        {

            if (SpId == i.id && IsOBLAVIKOrficePlateSP)
            {
                OrificeList.SetListbyPipe((int)StorageUoM, i.index);
                DisplayUoM = UoMConverter.GetDisplayUnitsFor((int)StorageUoM);


                double newval = UoMConverter.ConvertToDisplayUnits((int)StorageUoM, storageValue);

                var contains = OrificeList.Where(x => Math.Abs(x - newval) < 0.001);
                if (contains.Any())
                {
                    Value = contains.First();

                    OrificeIndex = OrificeList.IndexOf(contains.First());

                }
                else
                {
                    if (newval > 0)
                    {
                        var closer = OrificeList.OrderBy(x => Math.Abs(x - newval)).First();
                        OrificeIndex = OrificeList.IndexOf(closer);

                    }
                    else
                        OrificeIndex = 0;

                }
            }
        }

        /// <summary>
        /// Returns the live record, so changes through this model show up in it.
        /// </summary>
        public SamplePointPropertyValue GetPropertyValue()
        {
            return Sppv;
        }

        /// <summary>
        /// Starts with an empty value and SpId 0; no starting Value is set and no error message is
        /// sent before loaded is set.
        /// </summary>
        public SamplePointPropertyModel(int sec, SamplePointProperty spp, UnitsOfMeasurement uomf)
        {
            CurrentUoMFormat = uomf;
            SpId = 0;
            SecLvl = sec;
            Sppv = new SamplePointPropertyValue() { PropertyTypeId = spp.Id, PropertyDataTypeId = spp.TypeId };


            Name = spp.Name;


            Type = (DataType)spp.TypeId;
            StorageUoM = (UoM)spp.UomId;

            if (spp.Id == PropertyTypeIds.PipeDiameter)
            {
                PipeList = new PipeValues(spp.UomId);
            }
            if (spp.Id == PropertyTypeIds.OrificeDiameter)
            {
                OrificeList = new OrificeValues();
                Messenger.Default.Register<(int id, int index)>(this, MessengerTokens.PipeDiameterChanged, i => OnPipeDiameterChanged(i));
                Messenger.Default.Register<(int, bool)>(this, MessengerTokens.SamplePointOBLAVIKPlatesChanged, i => OnOBLAVIKPlatesChanged(i));
            }
            DisplayUoM = UoMConverter.GetDisplayUnitsFor((int)StorageUoM);


            BackUp();
            loaded = true;
            toPropagate = true;
        }
        /// <summary>
        /// Runs with loaded and toPropagate cleared. Only pipe diameters and properties stored in
        /// degrees Celsius are redisplayed.
        /// </summary>
        public void ChangeUomFormat(Data.UserSettings settings)
        {
            toPropagate = false;
            loaded = false;


            if (Sppv.PropertyTypeId == PropertyTypeIds.PipeDiameter)
            {
                PipeList.UpdateListUoM();

                DisplayUoM = UoMConverter.GetDisplayUnitsFor((int)StorageUoM);


                // Rounded like the list entries, so an existing entry matches within 0.001.
                double newvalue = UoMConverter.ConvertToDisplayUnitsAndRound((int)StorageUoM, storageValue, OrficePlateRounding);

                var contains = PipeList.Where(x => Math.Abs(x - newvalue) < 0.001);
                if (contains.Any())
                {
                    // The PipeValue setter still sends PipeDiameterChanged, which lets the orifice
                    // model of the same point reselect its entry.
                    PipeValue = contains.First();
                }
                else
                {
                    // The appended entry has no matching storage value, so UpdateListUoM does not
                    // convert it later.
                    PipeList.Add(newvalue);
                    PipeValue = newvalue;


                }
            }
            else
            {
                if (StorageUoM == UoM.C_deg)
                {
                    DisplayUoM = UoMConverter.GetDisplayUnitsFor((int)StorageUoM);


                    Value = UoMConverter.ConvertToDisplayUnits((int)StorageUoM, storageValue);

                }

            }
            loaded = true;
            toPropagate = true;
        }
        /// <summary>
        /// Only Int32 and Float are checked, through the ModelBase helpers, with nulls allowed for
        /// properties that are not required; every other type passes.
        /// </summary>
        private bool Validate(object value)
        {
            string v = Convert.ToString(value);
            switch (Type)
            {
                case DataType.Int32:
                    return ValidateInt(nameof(Value), v, allownull);

                case DataType.Float:
                    return ValidateSingle(nameof(Value), v, allownull);

                default:
                    return true;

            }
        }
        /// <summary>
        /// Compares string forms, so an int 5 and a string "5" count as equal.
        /// </summary>
        private bool Compare(object value1, object value2)
        {
            string v1 = Convert.ToString(value1);
            string v2 = Convert.ToString(value2);

            return v1 == v2;
        }


    }
    /// <summary>
    /// Shows a fixed set of pipe diameters in display units; the item at index i is storageList[i]
    /// converted and rounded to two places.
    /// </summary>
    public class PipeValues : ObservableCollection<double>
    {
        int UoM;
        public List<double> storageList { get; set; }
        public PipeValues(int uom)
        {
            UoM = uom;
            storageList = new List<double>() { 31.877, 48.597, 72.7316 };



            foreach (var v in storageList)
            {

                Add(UoMConverter.ConvertToDisplayUnitsAndRound(UoM, v, 2));
            }


        }
        /// <summary>
        /// Reconverts only the first storageList.Count items in place, keeping their positions so
        /// PipeDiameterChanged indexes still match.
        /// </summary>
        public void UpdateListUoM()
        {
            for (int i = 0; i < storageList.Count; i++)
            {
                this[i] = UoMConverter.ConvertToDisplayUnitsAndRound(UoM, storageList[i], 2);
            }

        }



    }






}
