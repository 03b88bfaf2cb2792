/*
 * Reads and writes an input channel record as a positional list of typed property values. The
 * constructor lets the base class take the leading index, module and channel-index entries, then
 * reads the unit, precision, category and four float range limits. Only when the record is longer
 * does it go on to read the compensation, filtering, H2 level and curve settings.
 * ToDetailedPropertyList starts from the list ToPropertyList builds and appends the extended
 * fields, so the detailed list always begins with the basic one. ChannelNames is a static table of
 * short labels keyed by channel code.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    /// <summary>
    /// A measurement channel with range limits and, in the longer record layout, signal processing
    /// settings.
    /// </summary>
    public class MelletorInputChannel : MelletorChannel
    {
        /// <summary>
        /// Entries 0 to 10 are required. The extended settings are read only when more than 11
        /// entries are present, and then entries 11 to 27 must all exist.
        /// </summary>
        public MelletorInputChannel(List<MelletorPropertyValue> record)
            : base(record)
        {
            // This overwrites the unit that the base constructor read from entry 3.
            this.UoMId = (byte)record[4].Value;
            // Entries 5 and 6 must be boxed bytes and entries 7 to 10 boxed floats. A double or
            // int in any of those positions throws instead of being converted.
            this.Precision = (byte)record[5].Value;
            this.Category = (byte)record[6].Value;
            // The four limits are taken from entries 7 to 10 in this fixed order. Nothing here
            // compares them, so the record's order alone decides which value becomes which limit.
            this.UnderRangeAt = (float)record[7].Value;
            this.MinimumReading = (float)record[8].Value;
            this.MaximumReading = (float)record[9].Value;
            this.OverRangeAt = (float)record[10].Value;
            // A record of exactly 11 entries stops here. Every extended property keeps its type
            // default: zero, or null for SerialNumber.
            if (record.Count > 11)
            {
                // InternalChannelNumber and Flags are base-class properties that the base
                // constructor does not set, so only the extended layout fills them.
                this.InternalChannelNumber = (byte)record[11].Value;
                this.LinMode = (byte)record[12].Value;
                // Flags is the only UINT16 among entries 11 to 16. Entries 17 to 19 are also
                // UINT16, and entries 25 and 26 are floats.
                this.Flags = (ushort)record[13].Value;
                this.TempCompensation = (byte)record[14].Value;
                this.PressureCompensation = (byte)record[15].Value;
                this.CrossGasCompensation = (byte)record[16].Value;
                this.POSTFilteredMinimum = (ushort)record[17].Value;
                this.POSTFilteredMaximum = (ushort)record[18].Value;
                this.POSTFilteredRange = (ushort)record[19].Value;
                this.FilterType = (byte)record[20].Value;
                this.FilterLength = (byte)record[21].Value;
                this.Gain = (byte)record[22].Value;
                this.SigmaMax = (byte)record[23].Value;
                this.DeadZone = (byte)record[24].Value;
                this.H2WarningLevel = (float)record[25].Value;
                this.H2PreWarnLevel = (float)record[26].Value;
                // CurveId at entry 27 is the last required entry. Entry 28 is then read with "as"
                // instead of a cast, so a non-string there gives a null serial number instead of
                // an exception.
                this.CurveId = (byte)record[27].Value;
                // The serial number is optional even in the extended layout.
                this.SerialNumber = record.Count > 28 ? record[28].Value as string : null;
            }
        }

        /// <summary>
        /// Leaves every property at its default so a caller can set fields before calling
        /// ToPropertyList or ToDetailedPropertyList. The base parameterless constructor runs
        /// implicitly.
        /// </summary>
        public MelletorInputChannel() { }

        /// <summary>
        /// The settings from LinMode through CurveId, and SerialNumber, are filled only from the
        /// extended layout. Only ToDetailedPropertyList writes them back.
        /// </summary>
        public byte LinMode { get; set; }

        public byte TempCompensation { get; set; }
        public byte PressureCompensation { get; set; }
        public byte CrossGasCompensation { get; set; }
        /// <summary>
        /// These three are UINT16 on both read and write, unlike the byte settings around them.
        /// </summary>
        public ushort POSTFilteredMinimum { get; set; }
        public ushort POSTFilteredMaximum { get; set; }
        public ushort POSTFilteredRange { get; set; }
        public byte FilterType { get; set; }
        public byte FilterLength { get; set; }
        public byte Gain { get; set; }
        public byte SigmaMax { get; set; }
        public byte DeadZone { get; set; }
        /// <summary>
        /// Both H2 levels are Single on read and write, at entries 25 and 26 of an extended record.
        /// </summary>
        public float H2WarningLevel { get; set; }
        public float H2PreWarnLevel { get; set; }

        /// <summary>
        /// Unlike the extended settings, Precision and Category are written by ToPropertyList as
        /// well.
        /// </summary>
        public byte Precision { get; set; }
        public byte Category { get; set; }

        /// <summary>
        /// The four limits are written as Single entries in the same order they are read.
        /// </summary>
        public float UnderRangeAt { get; set; }
        public float MinimumReading { get; set; }
        public float MaximumReading { get; set; }
        public float OverRangeAt { get; set; }

        /// <summary>
        /// Null when the record had no entry 28 or held a non-string there. ToDetailedPropertyList
        /// still passes the value, null included, into a length-prefixed string entry.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// CurveId is written just before SerialNumber in the detailed list, matching its read
        /// position of entry 27 directly before the serial number.
        /// </summary>
        public byte CurveId { get; set; }

        /// <summary>
        /// Appends to the three base entries in this fixed order; some fields appear more than
        /// once, and the receiver reads them by position.
        /// </summary>
        public override List<MelletorPropertyValue> ToPropertyList()
        {
            // base.ToPropertyList supplies Index, ModuleId and ChannelIndex at positions 0 to 2.
            // The 13 entries added here give 16 in all.
            var result = base.ToPropertyList();
            // ChannelType takes position 3 and UoMId position 4, both ahead of the repeated run
            // that follows.
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U16, this.ChannelType));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.UoMId));
            // Positions 5 to 9 repeat Index, ChannelType, ModuleId, ChannelIndex and UoMId.
            // Precision and Category follow at 10 and 11.
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.Index));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U16, this.ChannelType));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.ModuleId));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.ChannelIndex));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.UoMId));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.Precision));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.Category));
            // The four range limits take positions 12 to 15, the last entries of the basic list.
            result.Add(new MelletorPropertyValue(MelletorDataTypes.Single, this.UnderRangeAt));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.Single, this.MinimumReading));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.Single, this.MaximumReading));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.Single, this.OverRangeAt));
            return result;
        }

        /// <summary>
        /// The basic list followed by the extended fields.
        /// </summary>
        public List<MelletorPropertyValue> ToDetailedPropertyList()
        {
            // Calling ToPropertyList first means the 16 basic entries come first. The 18 entries
            // added here take positions 16 to 33, 34 in all.
            var result = this.ToPropertyList();
            // The extended fields go out in the same sequence and types that the constructor reads
            // from entries 11 to 28, although here they start at position 16.
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.InternalChannelNumber));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.LinMode));
            // Flags is written as UINT16, matching the ushort that the constructor unboxes from
            // entry 13.
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U16, this.Flags));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.TempCompensation));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.PressureCompensation));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.CrossGasCompensation));
            // The three POST values are UINT16, matching the ushort unboxing of entries 17 to 19.
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U16, this.POSTFilteredMinimum));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U16, this.POSTFilteredMaximum));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U16, this.POSTFilteredRange));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.FilterType));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.FilterLength));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.Gain));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.SigmaMax));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.DeadZone));
            // The H2 levels go out as Single to match the float unboxing on read.
            result.Add(new MelletorPropertyValue(MelletorDataTypes.Single, this.H2WarningLevel));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.Single, this.H2PreWarnLevel));
            result.Add(new MelletorPropertyValue(MelletorDataTypes.U8, this.CurveId));
            // SerialNumber is always appended, even when null, so the detailed list has 34 entries
            // whatever was read.
            result.Add(new MelletorPropertyValue(MelletorDataTypes.LengthPrefixedString, this.SerialNumber));
            return result;
        }

        /// <summary>
        /// Short display names keyed by channel code. Code 2049 is the Peak variant and 4097 the
        /// Min variant.
        /// </summary>
        public static readonly Dictionary<ushort, string> ChannelNames = new Dictionary<ushort, string> {
            { (int)ChannelTypes.N2, "N2" },
            { (int)ChannelTypes.CH4, "CH4" },
            { (int)ChannelTypes.CO2, "CO2" },
            { (int)ChannelTypes.O2, "O2" },
            { (int)ChannelTypes.CO, "CO" },
            { (int)ChannelTypes.H2S, "H2S" },
            { (int)ChannelTypes.Cl2, "CL2" },
            { (int)ChannelTypes.N2O, "N2O" },
            { (int)ChannelTypes.NO2, "NO2" },
            { (int)ChannelTypes.NH3, "NH3" },
            { (int)ChannelTypes.H2, "H2" },
            { (int)ChannelTypes.HCN, "HCN" },
            { (int)ChannelTypes.SO2, "SO2" },
            { (int)ChannelTypes.Balance, "Bal" },
            { (int)ChannelTypes.ResN2, "ResN2" },
            { (int)ChannelTypes.H2_Indicator, "H2" },
            { (int)ChannelTypes.TBC, "PID" },
            { (int)ChannelTypes.TemperatureProbe1, "TP1" },
            { (int)ChannelTypes.TemperatureProbe2, "TP2" },
            { (int)ChannelTypes.AnemometerFlow, "Ane.Flow" },
            { 42, "DipDepth" },
            { 65, "N2O-TWA-Person" },
            { 66, "N2O-TWA-Room" },
            { 67, "N2O Leak" },
            { 80, "RH" },
            { 81, "pH" },
            { 82, "Env rel humidity and temp" },
            { 99, "Baro" },
            { 100, "Rel.P" },
            { 101, "Rel.P-2" },
            { 102, "Sys.P" },
            { 103, "Diff.P" },
            { 104, "Static.P" },
            { 110, "Gas-Temp" },
            { 111, "T1MT2" },
            { 112, "OrificePlate-Diameter" },
            { 120, "Flow-Vol" },
            { 121, "GM-Flow" },
            { 122, "Flow-Vel" },
            { 123, "Carrier-Temp" },
            { 127, "Environmental - Temperature" },
            { 130, "Power" },
            { 200, "Latitude" },
            { 201, "Longitude" },
            { 202, "Altitude" },
            { 203, "Sats.Used" },
            { 204, "H.Error" },
            { 205, "V.Error" },
            { 206, "HDOP" },
            { 207, "GNSS-Status" },
            { 208, "Distance" },
            { 209, "Depth" },
            { 2049, "CH4-Peak" },
            { 2050, "CO2-Peak" },
            { 2051, "O2-Peak" },
            { 2052, "CO-Peak" },
            { 2053, "H2S-Peak" },
            { 2054, "CL2-Peak" },
            { 2055, "N2O-Peak" },
            { 2056, "NO2-Peak" },
            { 2057, "NH3-Peak" },
            { 2058, "H2-Peak" },
            { 2059, "HCN-Peak" },
            { 2060, "SO2-Peak" },
            { 4097, "CH4-Min" },
            { 4098, "CO2-Min" },
            { 4099, "O2-Min" },
            { 4100, "CO-Min" },
            { 4101, "H2S-Min" },
            { 4102, "CL2-Min" },
            { 4103, "N2O-Min" },
            { 4104, "NO2-Min" },
            { 4105, "NH3-Min" },
            { 4106, "H2-Min" },
            { 4107, "HCN-Min" },
            { 4108, "SO2-Min" },
            { 8295, "Initial-DP" },
            { 8296, "Initial-SP" },
            { 8302, "Initial-Temp" },
            { 8312, "Initial-VolFlow" },
            { 8322, "Initial-Power" },
            { 16487, "Adjusted-DP" },
            { 16488, "Adjusted-SP" },
            { 16494, "Adjusted-Temp" },
            { 16504, "Adjusted-VolFlow" },
            { 16514, "Adjusted-Power" },
            { 32768, "Ref" },
            { 32769, "Bench-Temp" },
            { 32770, "Gas-Press" },
            { 32771, "100mB" },
            { 32772, "Inlet_High" },
            { 32773, "1Bar" },
            { 32774, "VBAT" },
            { 32775, "VCHRG" },
            { 32776, "V-REF" },
            { 32777, "Board-Temp" },
            { 32778, "GM-Flow-MB" },
            { 32779, "Board-Temp-PRmod" },
            { 32780, "Relative-Pressure" },
            { 40961, "Ambient-Temp" },
            { 40962, "Affinity-Temp" },
            { 61441, "Temp Prob" }
        };
    }
}
