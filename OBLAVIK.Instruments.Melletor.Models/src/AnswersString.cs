/*
 * Stores one free-text answer to a question within an answer set, linked by AnswerId and
 * QuestionId and their navigations.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class AnswersString
    {
        public long Id { get; set; }
        public long AnswerId { get; set; }
        public long QuestionId { get; set; }
        public string StringValue { get; set; }

        public virtual Answers Answer { get; set; }
        public virtual Question Question { get; set; }
    }
}
