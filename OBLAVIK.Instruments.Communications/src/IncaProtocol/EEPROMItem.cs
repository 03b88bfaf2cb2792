/*
 * Describes one entry in the INCA EEPROM directory and converts that entry's values between raw
 * bytes and .NET objects. The byte-array constructor parses a 15-byte directory record into a
 * name, an offset and a type code. Decode and Encode then switch on that type code to turn a value
 * payload into a boxed number, date, time or string, or back into bytes. The type code is the only
 * link between the two steps, so an item built with the parameterless constructor needs DataType
 * set before Decode or Encode can return anything but null.
 */
using System;
using System.Text;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class EEPROMItem
    {

        /// <summary>
        /// Each of these names is at most 12 characters, so it fits in the SIZEOFID name field of a
        /// record.
        /// </summary>
        public const string NEXT_SERVICE = "Next service";
        public const string LASTFACTORYCALIBRATIONDATE = "Last fac cal";
        public const string COMPANY_LOGO = "Company logo";
        public const string INSTRUMENT = "Instrument";
        public const string INSTRUMENTNAME = "InstrumentNm";
        public const string AUTO_OFF_DELAY = "AutoOffMins";
        public const string AUTO_OFF_FLAGS = "AutoOffFlags";
        public const string BACKLIGHT_TIMEOUT = "Backlight";
        public const string LOW_FLOW_LIMIT = "Lo flo limit";

        public const int SIZEOFID = 12;
        public const int SIZEOFRECORD = 15;

        private ushort _offset;
        private byte _type;

        public eeprom_type DataType
        {
            get
            {
                return (eeprom_type)_type;
            }
            set
            {
                _type = (byte)value;
            }
        }

        public string Name { get; set; }
        private byte[] _name = new byte[SIZEOFID];

        public EEPROMItem()
        {
        }
        /// <summary>
        /// The record layout read here is bytes 0 to 11 for the ASCII name, bytes 12 and 13 for the
        /// offset (passed to FromBytes with byte 13 first), and byte 14 for the type code. Nothing
        /// trims Name, so it keeps any padding bytes from the 12-byte field.
        /// </summary>
        public EEPROMItem(byte[] raw)
        {
            Array.Copy(raw, 0, _name, 0, SIZEOFID);
            ASCIIEncoding x = new ASCIIEncoding();
            Name = x.GetString(_name);
            _offset = _offset.FromBytes(raw[13], raw[SIZEOFID]);
            _type = raw[14];
            // A type code outside 1 to 131 aborts parsing of the record with an exception.
            if (_type < 1 || _type > 131)
            {
                throw new IncaCommunicationsException("Variable type returned from INCA unknown.");
            }
        }

        internal object Decode(byte[] payload)
        {
            var type = this.DataType;
            switch (type)
            {
                case eeprom_type.type_date:
                    // The date payload is day, month, then years after 2000. Invalid combinations
                    // make the DateTime constructor throw ArgumentOutOfRangeException.
                    return new DateTime(payload[2] + 2000, payload[1], payload[0]);
                case eeprom_type.type_s16:
                    // BitConverter reads in the machine's byte order, so payloads must be in that
                    // same order.
                    return BitConverter.ToInt16(payload, 0);
                case eeprom_type.type_s32:
                    return BitConverter.ToInt32(payload, 0);
                case eeprom_type.type_u16:
                    return BitConverter.ToUInt16(payload, 0);
                case eeprom_type.type_u32:
                    return BitConverter.ToUInt32(payload, 0);
                case eeprom_type.type_s8:
                    return (sbyte)payload[0];
                case eeprom_type.type_u8:
                    return (byte)payload[0];
                case eeprom_type.type_time:
                    // The time payload is hour, minute, second, placed on a fixed base day.
                    return new DateTime(2000, 1, 1, payload[0], payload[1], payload[2]);
                case eeprom_type.type_varlenstring:
                    int l = 0;
                    // Reads up to the first zero byte, or the whole payload if it has none.
                    while (l < payload.Length && payload[l] != 0)
                    {
                        l++;
                    }

                    return new ASCIIEncoding().GetString(payload, 0, l);
                default:
                    break;
            }
            // Any type code without a case above decodes to null.
            return null;
        }

        /// <summary>
        /// Only u8, s16 and u16 items can be encoded, and all others return null. The value must be
        /// boxed as exactly byte, short or ushort, because unboxing to a different type throws
        /// InvalidCastException.
        /// </summary>
        internal byte[] Encode(object value)
        {
            switch (this.DataType)
            {
                case eeprom_type.type_u8:
                    return new byte[] { (byte)value };
                case eeprom_type.type_s16:
                    return BitConverter.GetBytes((short)value);
                case eeprom_type.type_u16:
                    return BitConverter.GetBytes((ushort)value);
                default:
                    break;
            }
            return null;
        }
    }
}
