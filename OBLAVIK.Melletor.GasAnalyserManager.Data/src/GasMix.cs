/*
 * Describes a gas mix by name, description, bottle serial, optional expiry date, sample point
 * label and pump flag, along with the gases it contains, each with a concentration and unit code.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class GasMix
    {
        /// <summary>
        /// This is a public field rather than a property, and the constructor does not set it, so
        /// it stays null until assigned.
        /// </summary>
        public List<GasMixComponent> Components;
        public int Id { get; set; }
        public string MixName { get; set; }
        public string Description { get; set; }
        public string BottleSerial { get; set; }
        public bool CanEdit { get; set; }
        public DateTime? ExpiryDate { get; set; }

        public GasMix ()
        {
            // New mixes start out editable.
            CanEdit = true;
        }
        public string SamplePointLabel {get; set;}
        
        public bool RunPump {get; set;}
    }
    public class GasMixComponent
    {
        public int MixId { get; set; }
        public GasComponent Gas { get; set; }
        public float Concentration { get; set; }
        public int UoM { get; set; }
    }

}
