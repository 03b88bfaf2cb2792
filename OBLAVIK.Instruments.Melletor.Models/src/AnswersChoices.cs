/*
 * Links one answer set to one question and the choice picked for it, with a foreign-key id and a
 * navigation for each of the three.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class AnswersChoices
    {
        public long Id { get; set; }
        public long AnswerId { get; set; }
        public long QuestionId { get; set; }
        public long QuestionChoiceId { get; set; }

        public virtual Answers Answer { get; set; }
        public virtual Question Question { get; set; }
        public virtual QuestionChoices QuestionChoice { get; set; }
    }
}
