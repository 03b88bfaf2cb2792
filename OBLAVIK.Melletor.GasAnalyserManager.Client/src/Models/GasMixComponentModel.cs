/*
 * Edits one gas in a gas mix for binding: it wraps a GasMixComponent and writes the chosen gas,
 * unit and mix Id into it, and writes the concentration once it parses. Choosing a gas rebuilds
 * the list of units that gas may use, with "%" always first. ValidateConcentration checks the
 * concentration text against the chosen unit and records errors through the base class. Each
 * change of gas, unit or concentration sends CheckCanSaveMix, so the owning mix rechecks whether
 * it can be saved. GetGasComponent hands out the live wrapped component, and BackUp hands out a
 * clone and clears IsDirty.
 */
using UoM = OBLAVIK.Melletor.GasAnalyserManager.DataAccess.UoM;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using GalaSoft.MvvmLight.Messaging;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System.Linq;
using System.Globalization;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class GasMixComponentModel : ModelBase
    {
        /// <summary>
        /// Id of the "%" unit. FillUoMList always puts it first, and ValidateConcentration accepts
        /// up to 100 for it.
        /// </summary>
        private const int PercentId = 3;

        #region Members
        /// <summary>
        /// The live component that Gas, UoM, MixId and a valid Concentration are written into. The
        /// setters write into it, so it must be assigned before any of them runs.
        /// </summary>
        private GasMixComponent mixComponent;
        /// <summary>
        /// Set true by the Concentration and UoM setters. Both constructors assign these, so a
        /// freshly built model is dirty until BackUp runs or the owner clears the flag.
        /// </summary>
        public bool IsDirty { get; set; }

        private int gasMixId;
        public int GasMixId
        {
            get => gasMixId;
            set
            {
                gasMixId = value;
                mixComponent.MixId = value;
            }
        }
        public List<GasComponent> GasList { get; set; }

        /// <summary>
        /// The source units; a unit is offered for the current gas only when one of its channels
        /// has that gas's Id.
        /// </summary>
        private List<UoM> UoMList { get; set; }

        private List<GasUoM> gasUoMs;
        public List<GasUoM> GasUoMs
        {
            get => gasUoMs;
            set
            {
                Set(() => GasUoMs, ref gasUoMs, value);
            }
        }
        private GasComponent gas;
        public GasComponent Gas
        {
            get => gas;
            set
            {
                Set(() => Gas, ref gas, value);
                mixComponent.Gas = value;
                // The unit list is rebuilt with new items (a bound ComboBox then drops its
                // selection), so the unit is picked again by Id; one the new gas lacks becomes "%".
                // The UoM setter revalidates the concentration for the new gas.
                var uomId = uom?.Id;
                FillUoMList();
                if (uomId != null)
                {
                    UoM = GasUoMs.FirstOrDefault(um => um.Id == uomId) ?? GasUoMs.First();
                }
                RaisePropertyChanged("CanEditValue");
                Messenger.Default.Send<string>("", MessengerTokens.CheckCanSaveMix);
            }
        }
        private string concentration;
        public string Concentration
        {
            get => concentration;
            set
            {
                // The text is stored before validation because ValidateConcentration reads it back
                // through the property.
                Set(() => Concentration, ref concentration, value);
                IsDirty = true;
                ValidateConcentration();
                Messenger.Default.Send("", MessengerTokens.CheckCanSaveMix);
            }
        }

        private GasUoM uom;
        public GasUoM UoM
        {
            get => uom;
            set
            {
                // The field must be set first, since ValidateConcentration reads UoM. The unit Id
                // reaches the component only when the concentration is valid for it.
                _ = Set(() => UoM, ref uom, value);
                this.IsDirty = true;
                if (this.ValidateConcentration() && value != null)
                {
                    mixComponent.UoM = value.Id;
                }
                Messenger.Default.Send<string>("", MessengerTokens.CheckCanSaveMix);
            }
        }

        #endregion Members


        #region Constructors

        //----------------------------------------------------------------------
        // Constructor
        public GasMixComponentModel(List<GasComponent> list, List<UoM> uoms)
        {
            mixComponent = new GasMixComponent();
            // mixComponent already exists here, as the GasMixId setter writes into it.
            GasMixId = 0;
            GasList = list;
            UoMList = uoms;

            // uom is still null here, so the Gas setter builds the unit list without picking a
            // unit; the constructor picks one below.
            Gas = GasList.First();
            FillUoMList();

            // The first entry is always "%", so a new component starts in percent.
            this.UoM = GasUoMs.First();
            // "0" passes in percent for most gases (range 0 to 100) but raises an error for a gas
            // named CO2, whose percent minimum is 4.
            Concentration = "0";
        }
        public GasMixComponentModel(GasMixComponent component, List<GasComponent> list, List<UoM> uoms)
        {
            mixComponent = component;
            GasMixId = component.MixId;

            GasList = list;
            UoMList = uoms;

            // The gas is matched by Id, so the list's own instance is selected rather than the
            // component's copy.
            Gas = GasList.Find(x => x.Id == component.Gas.Id);
            FillUoMList();

            // A stored unit that is no longer offered for this gas leaves UoM null.
            // ValidateConcentration then returns false without adding an error.
            this.UoM = GasUoMs.FirstOrDefault(um => um.Id == component.UoM);
            // Formatted with the current culture so that float.TryParse, which also uses the
            // current culture, reads it back.
            Concentration = component.Concentration.ToString(CultureInfo.CurrentCulture);
        }
        #endregion Constructors

        #region methods
        /// <summary>
        /// Clears the previous error and parses the text. For unit Id 3 it accepts min to 100, and
        /// for unit Id 4 it accepts min to 1000000; both ranges are inclusive. min is 0, or 4 and
        /// 40000 respectively for a gas named CO2. On success the value and unit are written to the
        /// component. Out of range, only the value is written and an error is added. Unparsable
        /// text adds an error and writes nothing. A null UoM or any other unit Id returns false
        /// with no error. Example: CO2 at 3.5 in percent gives "Concentration must be between 4 and
        /// 100".
        /// </summary>
        public bool ValidateConcentration()
        {
            RemoveError(nameof(Concentration));
            if (!float.TryParse(Concentration, out float ConcentrationValue))
            {
                AddError(nameof(Concentration), "Invalid numeric value");
                return false;
            }

            float min = 0;

            if (UoM != null)
            {
                int uomId = UoM.Id;
                switch (uomId)
                {
                    case PercentId:
                        {
                            if (Gas.Name == "CO2")
                            {
                                min = 4;
                            }

                            if (ConcentrationValue >= min && ConcentrationValue <= 100)
                            {
                                RemoveError(nameof(Concentration));

                                mixComponent.Concentration = ConcentrationValue;
                                mixComponent.UoM = UoM.Id;
                                return true;
                            }
                            else
                            {
                                AddError(nameof(Concentration), $"Concentration must be between {min} and 100");
                                mixComponent.Concentration = ConcentrationValue;
                                return false;
                            }
                        }
                    case 4:
                        {
                            if (Gas.Name == "CO2")
                            {
                                min = 40000;
                            }

                            if (ConcentrationValue >= min && ConcentrationValue <= 1000000)
                            {
                                RemoveError(nameof(Concentration));
                                mixComponent.Concentration = ConcentrationValue;
                                mixComponent.UoM = UoM.Id;
                                return true;
                            }
                            else
                            {
                                AddError(nameof(Concentration), $"Concentration must be between {min} and 1000000");
                                mixComponent.Concentration = ConcentrationValue;
                                return false;
                            }
                        }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the live object, not a copy; GasMixViewModel.GetGasMix collects these into the
        /// mix.
        /// </summary>
        public GasMixComponent GetGasComponent()
        {
            return mixComponent;
        }

        /// <summary>
        /// Clears the dirty flag and returns a clone, which the owning mix keeps as the state
        /// Cancel restores.
        /// </summary>
        public GasMixComponent BackUp()
        {
            IsDirty = false;
            return Cloner<GasMixComponent>.Clone(mixComponent);
        }

        /// <summary>
        /// Starts with "%" and then adds each unit from UoMList that has a channel matching the
        /// current gas. A unit already present by Id is skipped, so a unit with two matching
        /// channels, or one with Id 3, appears only once. Assigning GasUoMs through Set notifies
        /// bound views of the new list.
        /// </summary>
        private void FillUoMList()
        {
            var uomlist = new List<GasUoM>();

            // always include % volume
            var pcent = new GasUoM()
            {
                Id = PercentId,
                Name = "%"
            };
            uomlist.Add(pcent);

            if (UoMList != null)
            {
                foreach (UoM u in UoMList)
                {
                    foreach (Channels c in u.Channels)
                    {
                        if (c.Id == Gas.Id)
                        {
                            if (uomlist.All(um => um.Id != u.Id))
                            {
                                uomlist.Add(new GasUoM() { Id = u.Id, Name = u.Name });
                            }
                        }
                    }
                }
            }

            GasUoMs = uomlist;
        }
        #endregion methods

    }
    /// <summary>
    /// The component models a GasMixViewModel holds as its Components.
    /// </summary>
    public class GasMixComponentModels : System.Collections.ObjectModel.ObservableCollection<GasMixComponentModel>
    {
        public GasMixComponentModels()
        {
        }
    }

    /// <summary>
    /// A unit a gas may be given: its Id, which is written into the component, and its display
    /// name. FillUoMList builds new instances on each call.
    /// </summary>
    public class GasUoM
    {
        public string Name { get; set; }
        public int Id { get; set; }
    }
}
