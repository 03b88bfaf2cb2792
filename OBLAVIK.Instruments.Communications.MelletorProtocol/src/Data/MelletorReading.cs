/*
 * Holds one gas reading and converts it to and from a flat list of property values. The
 * constructor reads three status bytes, then one float for each flag set in the reading type.
 * ToPropertyList writes the same three bytes, then one float for each true argument. A list
 * written with arguments that match a type's flags can therefore be read back with that type, and
 * any float whose flag is clear stays 0.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    // ReSharper disable InconsistentNaming
    public class MelletorReading
    {
        /// <summary>
        /// Id is not part of the property list: the constructor takes it as a separate argument,
        /// and ToPropertyList leaves it out.
        /// </summary>
        public ushort Id { get; set; }

        public float Filtered { get; set; }
        public float LinF { get; set; }
        public float LinA { get; set; }
        public float LinU { get; set; }
        public float Raw { get; set; }
       
        public float Minimum { get; set; }

        public float Maximum { get; set; }

        public byte Status { get; set; }
        public byte SecondaryStatus { get; set; }
        public byte Mode { get; set; }

        /// <summary>
        /// Leaves every property at its default, so all floats are 0 until set.
        /// </summary>
        public MelletorReading() { }

        /// <summary>
        /// Status, secondary status and mode always come first. The optional floats follow in a
        /// fixed order, user, factory, agent, raw, filtered, minimum, maximum, with one value for
        /// each flag set in type. Each flag consumes the next slot.
        /// </summary>
        public MelletorReading(ushort id, MelletorReadingTypes type, List<MelletorPropertyValue> source)
        {
            Id = id;

            Status = (byte)source[0].Value;
            SecondaryStatus = (byte)source[1].Value;
            Mode = (byte)source[2].Value;
            
            
            // Slots 0 to 2 hold the status bytes, so the floats start at slot 3. Example: a type
            // with only Raw and Maximum set reads Raw from slot 3 and Maximum from slot 4, so the
            // list needs at least 5 entries or the List indexer throws
            // ArgumentOutOfRangeException.
            int idx = 3;

            // These checks run in list order, not in the order the properties are declared. Moving
            // one check would shift every later slot and break lists written by ToPropertyList.
            if ((type & MelletorReadingTypes.UserCalLinear) != 0) {
                LinU = (float)source[idx++].Value;
            }

            if ((type & MelletorReadingTypes.FactoryLinear) != 0) {
                LinF = (float)source[idx++].Value;
            }

            if ((type & MelletorReadingTypes.AgentLinear) != 0) {
                LinA = (float)source[idx++].Value;
            }

            if ((type & MelletorReadingTypes.Raw) != 0) {
                Raw = (float)source[idx++].Value;
            }

            if ((type & MelletorReadingTypes.Filtered) != 0) {
                Filtered = (float)source[idx++].Value;
            }

            if ((type & MelletorReadingTypes.Minimum) != 0) {
                Minimum = (float)source[idx++].Value;
            }
            if ((type & MelletorReadingTypes.Maximum) != 0) {
                Maximum = (float)source[idx++].Value;
            }
        }

        /// <summary>
        /// Writes the three status bytes, then the selected floats in the same order the
        /// constructor reads them.
        /// </summary>
        public List<MelletorPropertyValue> ToPropertyList(bool includeUser, 
            bool includeFactory,
            bool includeAgent,
            bool includeRaw,
            bool includeFiltered,
            bool includeMinimum,
            bool includePeak)
        {
            var retVal = new List<MelletorPropertyValue>();

            // Written as U8 to match the byte casts the constructor applies to slots 0 to 2.
            retVal.Add(new MelletorPropertyValue(MelletorDataTypes.U8, Status));
            retVal.Add(new MelletorPropertyValue(MelletorDataTypes.U8, SecondaryStatus));
            retVal.Add(new MelletorPropertyValue(MelletorDataTypes.U8, Mode));

            // Example: with only includeRaw and includePeak true, the list holds five values:
            // Status, SecondaryStatus, Mode, Raw and Maximum.
            if (includeUser) {
                retVal.Add(new MelletorPropertyValue(MelletorDataTypes.Single, LinU));
            }
            if (includeFactory) {
                retVal.Add(new MelletorPropertyValue(MelletorDataTypes.Single, LinF));
            }
            if (includeAgent) {
                retVal.Add(new MelletorPropertyValue(MelletorDataTypes.Single, LinA));
            }
            if (includeRaw) {
                retVal.Add(new MelletorPropertyValue(MelletorDataTypes.Single, Raw));
            }
            if (includeFiltered) {
                retVal.Add( new MelletorPropertyValue(MelletorDataTypes.Single, Filtered));
            }
            // includeMinimum adds Minimum, and includePeak adds Maximum.
            if (includeMinimum) {
                retVal.Add( new MelletorPropertyValue(MelletorDataTypes.Single, Minimum));
            }
            if (includePeak) {
                retVal.Add(new MelletorPropertyValue(MelletorDataTypes.Single, Maximum));
            }

            return retVal;
        }
    }
    // ReSharper restore InconsistentNaming
}
