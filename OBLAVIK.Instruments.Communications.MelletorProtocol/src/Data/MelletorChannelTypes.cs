/*
 * Static lookup tables that turn numeric channel codes into display names and translate between
 * gas codes and channel codes in both directions. All three dictionaries are filled by the static
 * initialiser, and the class keeps no instance state. Most keys are enum values cast to int, with
 * two raw numbers mixed into Names. Names and the short labels in
 * MelletorInputChannel.ChannelNames are separate tables, so the same code can have different text
 * in each.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    /// <summary>
    /// Longer display names for channel codes, with lookups between gas codes and channel codes.
    /// </summary>
    public class MelletorChannelTypes
    {
        /// <summary>
        /// The constructor does nothing, and callers reach the tables through the type, as
        /// MelletorChannelTypes.Names and so on. Indexing any of these dictionaries with a code
        /// that is not listed throws KeyNotFoundException, so codes read from an instrument are
        /// better looked up with TryGetValue. Several codes share one name: Gas_temperature,
        /// TempProbe1 and TempProbe2 all map to "Gas temperature". A name therefore does not
        /// identify a single code. Only the thirteen gas codes listed have a channel code, and only
        /// those thirteen channel codes have a gas code.
        /// </summary>
        public MelletorChannelTypes()
        {
        }
        /// <summary>
        /// Several keys come from different enums, so two enum members with equal values would make
        /// the static initialiser throw a duplicate-key exception on first use.
        /// </summary>
        public static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            {(int) ChannelTypes.N2, "N2"},
            {(int) ChannelTypes.CH4, "CH4"},
            {(int) ChannelTypes.CO2, "CO2"},
            {(int) ChannelTypes.O2, "O2"},
            {(int) ChannelTypes.CO, "CO"},
            {(int) ChannelTypes.H2S, "H2S"},
            {(int) ChannelTypes.Cl2, "CL2"},
            {(int) ChannelTypes.N2O, "N2O"},
            {(int) ChannelTypes.NO2, "NO2"},
            {(int) ChannelTypes.NH3, "NH3"},
            {(int) ChannelTypes.H2, "H2"},
            {(int) ChannelTypes.HCN, "HCN"},
            {(int) ChannelTypes.SO2, "SO2"},
            {(int) ChannelTypes.Balance, "Balance"},
            {(int) ChannelTypes.ResN2, "Residual N2"},
            {(int) ChannelTypes.H2_Indicator, "H2 indicator"},
            {(int) ChannelTypes.TBC, "tbc"},
            {(int) ChannelCalibrationTypes.Barometric_Pressure, "Barometric Pressure"},
            {(int) ChannelCalibrationTypes.Relative_pressure, "Relative pressure"},
            {(int) ChannelCalibrationTypes.Differential_pressure, "Differential pressure"},
            {(int) ChannelCalibrationTypes.System_pressure , "System pressure"},
            {(int) ChannelCalibrationTypes.Static_pressure ,"Static pressure"},
            {(int) ChannelCalibrationTypes.CalcValueA, "Initial DP"},
            {9731, "Initial SP"},
            {10241, "Adjusted DP"},
            {(int) ChannelTypes.SP_Adjusted, "Adjusted SP"},
            {(int) ChannelCalibrationTypes.Gas_temperature, "Gas temperature"},
            {(int) ChannelTypes.TempProbe1, "Gas temperature"},
            {(int) ChannelTypes.TempProbe2, "Gas temperature"},
            {(int) ChannelCalibrationTypes.pH, "pH"},
            {(int) ChannelCalibrationTypes.rH, "rH"},
            {(int) ChannelTypes.Reference, "Reference"},
            {(int) ChannelTypes.BenchTemperature, "Bench Temperature"},
            {(int) ChannelTypes.GasPressure, "Gas pressure"},
            {(int) ChannelTypes.FlowVelocity, "Flow Velocity"},
            {(int) ChannelTypes.FlowVolume, "Flow Volume"},
            {(int) ChannelTypes.Low_Flow, "Low Flow"},
            {(int) ChannelTypes.Latitude, "Latitude"},
            {(int) ChannelTypes.Longitude, "Longitude"},
            {(int) ChannelTypes.Altitude, "Altitude"},
            {(int) ChannelTypes.Distance, "Distance"},
            {(int) ChannelTypes.Depth, "Depth"},
            {(int) ChannelTypes.Power, "Power"},
            {(int) ChannelTypes.Power_Initial, "Initial Power"},
            {(int) ChannelTypes.Power_Adjusted, "Adjusted Power"}

        };

        /// <summary>
        /// The balance gas code maps to the N2 channel, and the reverse table maps it back.
        /// </summary>
        public static readonly Dictionary<int, int> GasTypeToChannelType = new Dictionary<int, int>
        {
            {(int) MelletorGasTypes.CH4, (int) ChannelTypes.CH4 },
            {(int) MelletorGasTypes.CO2, (int) ChannelTypes.CO2 },
            {(int) MelletorGasTypes.O2, (int) ChannelTypes.O2 },
            {(int) MelletorGasTypes.CO, (int) ChannelTypes.CO },
            {(int) MelletorGasTypes.H2S, (int) ChannelTypes.H2S },
            {(int) MelletorGasTypes.Cl2, (int) ChannelTypes.Cl2 },
            {(int) MelletorGasTypes.N2O, (int) ChannelTypes.N2O },
            {(int) MelletorGasTypes.NO2, (int) ChannelTypes.NO2 },
            {(int) MelletorGasTypes.NH3, (int) ChannelTypes.NH3 },
            {(int) MelletorGasTypes.H2, (int) ChannelTypes.H2 },
            {(int) MelletorGasTypes.HCN, (int) ChannelTypes.HCN },
            {(int) MelletorGasTypes.SO2, (int) ChannelTypes.SO2 },
            {(int) MelletorGasTypes.Balance_or_CO2, (int) ChannelTypes.N2 }
        };

        /// <summary>
        /// This must stay the exact inverse of GasTypeToChannelType, with every channel code
        /// mapping to exactly one gas code.
        /// </summary>
        public static readonly Dictionary<int, int> ChannelTypeToGasType = new Dictionary<int, int>
        {
            {(int) ChannelTypes.CH4, (int) MelletorGasTypes.CH4 },
            {(int) ChannelTypes.CO2, (int) MelletorGasTypes.CO2 },
            {(int) ChannelTypes.O2, (int) MelletorGasTypes.O2 },
            {(int) ChannelTypes.CO, (int) MelletorGasTypes.CO },
            {(int) ChannelTypes.H2S, (int) MelletorGasTypes.H2S },
            {(int) ChannelTypes.Cl2, (int) MelletorGasTypes.Cl2 },
            {(int) ChannelTypes.N2O, (int) MelletorGasTypes.N2O },
            {(int) ChannelTypes.NO2, (int) MelletorGasTypes.NO2 },
            {(int) ChannelTypes.NH3, (int) MelletorGasTypes.NH3 },
            {(int) ChannelTypes.H2, (int) MelletorGasTypes.H2 },
            {(int) ChannelTypes.HCN, (int) MelletorGasTypes.HCN },
            {(int) ChannelTypes.SO2, (int) MelletorGasTypes.SO2 },
            {(int) ChannelTypes.N2, (int) MelletorGasTypes.Balance_or_CO2 }
        };
    }
}
