/*
 * Holds two counts as raw byte arrays, which are converted nowhere here.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class RmCounts
    {
        public byte[] RdgsTotal { get; set; }
        public byte[] RdgsToDownload { get; set; }
    }
}
