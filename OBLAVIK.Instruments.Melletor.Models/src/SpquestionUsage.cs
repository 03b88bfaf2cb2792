/*
 * Links one question to one sample point at a given Order, carrying both raw id columns and
 * virtual navigation properties to those entities.
 */
using OBLAVIK.Instruments.Melletor.Models;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class SpquestionUsage
    {
        public long Id { get; set; }
        public long SamplePointId { get; set; }
        public long Order { get; set; }
        public long QuestionId { get; set; }

        public virtual Question Question { get; set; }
        public virtual SamplePoints SamplePoint { get; set; }
    }
}
