/*
 * Places one question at an Order position among a top-level group's site questions, linking both
 * by id and by navigation.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class SiteQuestionUsage
    {
        public long Id { get; set; }
        public long Tlgid { get; set; }
        public long Order { get; set; }
        public long QuestionId { get; set; }

        public virtual Question Question { get; set; }
        public virtual TopLevelGroup Tlg { get; set; }
    }
}
