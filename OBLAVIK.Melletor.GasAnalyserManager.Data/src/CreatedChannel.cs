/*
 * Records a created channel by id and name, links it to a Channel id, and carries three flags
 * named after the systems it is marked for.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class CreatedChannel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Melletor { get; set; }
        public bool G5K { get; set; }
        public bool Inca { get; set; }
        public int Channel { get; set; }
    }
}
