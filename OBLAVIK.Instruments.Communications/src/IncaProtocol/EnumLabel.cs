/*
 * Pairs a numeric enumeration value with its display text. Copy returns a new instance holding the
 * same two values.
 */
namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class EnumLabel
    {
        public EnumLabel(int id, string label)
        {
            this.ID = id;
            this.Label = label;
        }

        public int ID { get; set; }
        public string Label { get; set; }

        public EnumLabel Copy()
        {
            return new EnumLabel(this.ID, this.Label);
        }
    }
}
