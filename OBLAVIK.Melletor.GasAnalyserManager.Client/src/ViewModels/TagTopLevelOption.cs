/*
 * Describes one site choice, shown in lists by its Label through ToString.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class TagTopLevelOption
    {
        public int Id { get; set; }
        public string Label { get; set; }

        public override string ToString()
        {
            return this.Label;
        }
    }
}
