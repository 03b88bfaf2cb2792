/*
 * Holds a channel's Id and Name plus a Selected flag, and only Selected sends its writes through
 * the inherited Set helper.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class ChannelFilter : ModelBase
    {
        /// <summary>
        /// Backing field for Selected; assign through the property so that Set runs.
        /// </summary>
        private bool selected;
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Selected
        {
            get { return selected; }
            set { Set(ref selected, value); }
        }
    }
}
