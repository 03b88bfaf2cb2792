/*
 * Describes one measurement channel: its name, description, unit of measure as both a code and a
 * name, category and sort order, whether it can take alarms or targets, and optional ids and names
 * tied to the GAM1, INCA and G5000 fields.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class Channel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public short UoM { get; set; }
        public int Category { get; set; }
        public bool CanAlarmTarget { get; set; }
        public int? GAM1ChannelId { get; set; }
        public int? INCAChannelId { get; set; }
        public string UoMName { get; set; }
        public int SortOrder { get; set; }
        public string G5000ProtocolName { get; set; }
        public string IncaName { get; set; }
    }
}
