/*
 * Holds one position fix as settable properties, and ToPropertyList turns it into an ordered list
 * of typed values. No state is shared and no call order is needed: each call reads the current
 * property values and builds a new list. Some entries are not taken from properties. Satellites in
 * view is always 1 and geoidal separation is always 0, and a Boolean placed after UTC tells
 * whether UTC has a value.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    /// <summary>
    /// A GNSS fix that can be flattened into the protocol's ordered property list.
    /// </summary>
    public class LocationInformation
    {
        /// <summary>
        /// Negative means south. Only the magnitude is sent, times 1000 and truncated, so 12.3456
        /// goes out as 12345.
        /// </summary>
        public float Latitude { get; set; }
        /// <summary>
        /// Negative means west, and it is scaled and truncated the same way as Latitude.
        /// </summary>
        public float Longitude { get; set; }
        /// <summary>
        /// Sent as a signed 32-bit value with the fraction dropped toward zero, so 99.9 sends 99
        /// and -3.7 sends -3.
        /// </summary>
        public float Altitude { get; set; }
        public uint SpeedOverGround { get; set; }
        public uint Course { get; set; }
        public uint PDOP { get; set; }
        /// <summary>
        /// In the list VDOP comes after HDOP, although it is declared before it here.
        /// </summary>
        public uint VDOP { get; set; }
        public uint HDOP { get; set; }
        /// <summary>
        /// The solution count sent is one less, floored at zero: 8 sends 7, and 0 sends 0 instead
        /// of wrapping to 255.
        /// </summary>
        public byte SatelliteCount { get; set; }
        public FixTypes FixType { get; set; }
        public DateTime? TimeOfFix { get; set; }
        /// <summary>
        /// A null UTC is still sent as a DateTime entry, and the Boolean after it is then false.
        /// </summary>
        public DateTime? UTC { get; set; }
        public FixQuality FixQuality { get; set; }
        public FixModes FixMode { get; set; }
        public uint DGPSAge { get; set; }
        public uint DGPS_Id { get; set; }
        public bool IsValid { get; set; }

        /// <summary>
        /// The order and types must match the fields the receiver expects. Coordinates are sent as
        /// unsigned thousandths plus a hemisphere letter, so -51.5 becomes 51500 with 'S'.
        /// </summary>
        public IList<MelletorPropertyValue> ToPropertyList()
        {
            // Speed appears twice, first scaled by 1.852 and then raw; 10 becomes 18 because the
            // cast truncates.
            return new List<MelletorPropertyValue> {
                new MelletorPropertyValue(MelletorDataTypes.U32, (UInt32)((Math.Abs(this.Latitude)* 1000))),
                new MelletorPropertyValue(MelletorDataTypes.U8, this.Latitude < 0 ? (byte)'S' : (byte)'N'),
                new MelletorPropertyValue(MelletorDataTypes.U32, (UInt32)((Math.Abs(this.Longitude) * 1000))),
                new MelletorPropertyValue(MelletorDataTypes.U8, this.Longitude < 0 ? (byte)'W' : (byte)'E'),
                new MelletorPropertyValue(MelletorDataTypes.U32, (UInt32)(this.SpeedOverGround * 1.852)),
                new MelletorPropertyValue(MelletorDataTypes.U32, (UInt32)this.SpeedOverGround),
                new MelletorPropertyValue(MelletorDataTypes.U32, (UInt32)this.Course),
                new MelletorPropertyValue(MelletorDataTypes.U32, (UInt32)this.PDOP),
                new MelletorPropertyValue(MelletorDataTypes.U32, (UInt32)this.HDOP),
                new MelletorPropertyValue(MelletorDataTypes.U32, (UInt32)this.VDOP),
                new MelletorPropertyValue(MelletorDataTypes.U32, (UInt32)1), //SatsInView
                new MelletorPropertyValue(MelletorDataTypes.U8, (byte)Math.Max(this.SatelliteCount - 1, 0)), //SatsInSolution
                new MelletorPropertyValue(MelletorDataTypes.U8, (byte)this.SatelliteCount), //SatsUsed
                new MelletorPropertyValue(MelletorDataTypes.S32, (int)this.Altitude),
                new MelletorPropertyValue(MelletorDataTypes.S32, (int)0), //GeoidalSeparation
                new MelletorPropertyValue(MelletorDataTypes.U8, (byte)this.FixType),
                new MelletorPropertyValue(MelletorDataTypes.DateTime, this.TimeOfFix),
                new MelletorPropertyValue(MelletorDataTypes.DateTime, this.UTC),
                new MelletorPropertyValue(MelletorDataTypes.Boolean, this.UTC.HasValue),
                new MelletorPropertyValue(MelletorDataTypes.U8, (byte)this.FixQuality),
                new MelletorPropertyValue(MelletorDataTypes.U8, (byte)this.FixMode),
                new MelletorPropertyValue(MelletorDataTypes.U32, this.DGPSAge),
                new MelletorPropertyValue(MelletorDataTypes.U32, this.DGPS_Id),
                new MelletorPropertyValue(MelletorDataTypes.Boolean, this.IsValid)
            };
        }
    }
}
