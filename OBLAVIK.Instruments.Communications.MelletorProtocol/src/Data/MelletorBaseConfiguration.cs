/*
 * Converts between the positional list of typed property values that the instrument reports and
 * named identity, firmware-version and option fields. The constructor picks a short or long layout
 * from the entry count and unboxes each entry to the exact type expected at its position.
 * ToPropertyList writes the long layout back in the same order, with entry types that match what
 * the constructor unboxes, so its output goes back through the constructor's long branch. Each
 * version is a SemVersion built from three UINT16 entries.
 */
using Semver;
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    /// <summary>
    /// Instrument identity and fitted options, built from the property list the instrument reports.
    /// </summary>
    public class MelletorBaseConfiguration
    {
        /// <summary>
        /// ModelCode and ProductName come from entries 0 and 1 in both layouts, so the layout
        /// choice only affects the entries after them.
        /// </summary>
        public ushort ModelCode { get; set; }
        public string ProductName { get; set; }
        /// <summary>
        /// SoMDataVersion is filled from entries 2 to 4 in both layouts. SoMUIVersion is filled
        /// only by the long layout and otherwise stays null.
        /// </summary>
        public SemVersion SoMDataVersion { get; set; }
        public SemVersion SoMUIVersion { get; set; }

        /// <summary>
        /// ReleaseVersion is the only version that carries prerelease text, taken from entry 17. It
        /// stays null after the short layout or the parameterless constructor.
        /// </summary>
        public SemVersion ReleaseVersion { get; set; }

        public string SerialNumber { get; set; }
        /// <summary>
        /// BatteryType is entry 6 in the short layout and entry 9 in the long one, because the
        /// three UI version entries come before it there.
        /// </summary>
        public byte BatteryType { get; set; }

        /// <summary>
        /// The short layout reads only IsGPSFitted, so the compass, Bluetooth and WiFi flags stay
        /// false for such an instrument.
        /// </summary>
        public bool IsGPSFitted { get; set; }
        public bool IsCompassFitted { get; set; }
        public bool IsBluetoothFitted { get; set; }
        public bool IsWiFiFitted { get; set; }

        /// <summary>
        /// An empty list leaves every property at its default value. Fewer than 12 entries is
        /// treated as the short layout with no UI version, option flags after GPS, or release
        /// version. Otherwise at least 18 entries are needed.
        /// </summary>
        public MelletorBaseConfiguration(IList<MelletorPropertyValue> properties)
        {
            // Any non-empty list is read from entry 0 onwards. The short layout still needs
            // entries 0 to 7, so a list of 1 to 7 entries throws at the first missing index.
            if (properties.Count == 0)
                return;
            this.ModelCode = (ushort)properties[0].Value;
            this.ProductName = (string)properties[1].Value;
            // For example, 8 entries take this branch and fill eight properties. Eighteen entries
            // take the long branch, where entries 5 to 7 hold the UI version, so the serial number
            // moves from entry 5 to entry 8.
            if (properties.Count < 12)
            {
                this.SoMDataVersion = new SemVersion((ushort)properties[2].Value, (ushort)properties[3].Value, (ushort)properties[4].Value);
                this.SerialNumber = (string)properties[5].Value;
                this.BatteryType = (byte)properties[6].Value;
                this.IsGPSFitted = (bool)properties[7].Value;
            }
            else
            {
                this.SoMDataVersion = new SemVersion((ushort)properties[2].Value, (ushort)properties[3].Value, (ushort)properties[4].Value);
                this.SoMUIVersion = new SemVersion((ushort)properties[5].Value, (ushort)properties[6].Value, (ushort)properties[7].Value);
                this.SerialNumber = (string)properties[8].Value;
                this.BatteryType = (byte)properties[9].Value;
                this.IsGPSFitted = (bool)properties[10].Value;
                this.IsCompassFitted = (bool)properties[11].Value;
                this.IsBluetoothFitted = (bool)properties[12].Value;
                this.IsWiFiFitted = (bool)properties[13].Value;
                // A prerelease entry that is not a string gives an empty prerelease.
                this.ReleaseVersion = SemVersion.ParsedFrom((ushort)properties[14].Value, (ushort)properties[15].Value, (ushort)properties[16].Value, properties[17].Value as string ?? "");
            }
        }

        /// <summary>
        /// Used to build a configuration field by field. Every version starts null and every flag
        /// starts false.
        /// </summary>
        public MelletorBaseConfiguration() { }

        /// <summary>
        /// Always writes the long 18-entry layout, so SoMUIVersion and ReleaseVersion must be set
        /// or this throws.
        /// </summary>
        public List<MelletorPropertyValue> ToPropertyList()
        {
            // The eighteen entries are written in the long layout's read order: U16 where the
            // constructor unboxes a ushort, U8 for the byte, Boolean for the flags and
            // length-prefixed strings for the text.
            return new List<MelletorPropertyValue>{
                new MelletorPropertyValue(MelletorDataTypes.U16, this.ModelCode),
                new MelletorPropertyValue(MelletorDataTypes.LengthPrefixedString, this.ProductName),
                new MelletorPropertyValue(MelletorDataTypes.U16, (ushort)this.SoMDataVersion.Major),
                new MelletorPropertyValue(MelletorDataTypes.U16, (ushort)this.SoMDataVersion.Minor),
                new MelletorPropertyValue(MelletorDataTypes.U16, (ushort)this.SoMDataVersion.Patch),
                new MelletorPropertyValue(MelletorDataTypes.U16, (ushort)this.SoMUIVersion.Major),
                new MelletorPropertyValue(MelletorDataTypes.U16, (ushort)this.SoMUIVersion.Minor),
                new MelletorPropertyValue(MelletorDataTypes.U16, (ushort)this.SoMUIVersion.Patch),
                new MelletorPropertyValue(MelletorDataTypes.LengthPrefixedString, this.SerialNumber),
                new MelletorPropertyValue(MelletorDataTypes.U8, this.BatteryType),
                new MelletorPropertyValue(MelletorDataTypes.Boolean, this.IsGPSFitted),
                new MelletorPropertyValue(MelletorDataTypes.Boolean, this.IsCompassFitted),
                new MelletorPropertyValue(MelletorDataTypes.Boolean, this.IsBluetoothFitted),
                new MelletorPropertyValue(MelletorDataTypes.Boolean, this.IsWiFiFitted),
                new MelletorPropertyValue(MelletorDataTypes.U16, (ushort)this.ReleaseVersion.Major),
                new MelletorPropertyValue(MelletorDataTypes.U16, (ushort)this.ReleaseVersion.Minor),
                new MelletorPropertyValue(MelletorDataTypes.U16, (ushort)this.ReleaseVersion.Patch),
                new MelletorPropertyValue(MelletorDataTypes.LengthPrefixedString, this.ReleaseVersion.Prerelease)
            };
        }
    }
}
