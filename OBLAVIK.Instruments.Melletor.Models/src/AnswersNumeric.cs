/*
 * Stores one numeric answer to a question within an answer set; the value is kept as a string and
 * not parsed here.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class AnswersNumeric
    {
        public long Id { get; set; }
        public long AnswerId { get; set; }
        public long QuestionId { get; set; }
        public string NumericValue { get; set; }

        public virtual Answers Answer { get; set; }
        public virtual Question Question { get; set; }
    }
}
