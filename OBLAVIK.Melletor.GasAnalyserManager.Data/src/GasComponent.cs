/*
 * Names one gas; ToString returns only Name, which is what any string formatting of it shows.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class GasComponent
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
