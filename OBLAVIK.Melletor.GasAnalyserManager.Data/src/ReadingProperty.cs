/*
 * Describes a property a reading value can carry, with an optional channel link and a unit name
 * and id.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingProperty
    {
        public int Id { get; set; }
        public ReadingPropertyTypes PropertyType { get; set; }
        public string Name { get; set; }
        public int? ChannelId { get; set; }
        public string UoMName { get; set; }
        public int UoMId {get; set;}

        public override string ToString()
        {
            // Gives Name and PropertyType joined by a hyphen, such as "<name>-<type>".
            return string.Format("{0}-{1}", Name, PropertyType);
        }
    }
}
