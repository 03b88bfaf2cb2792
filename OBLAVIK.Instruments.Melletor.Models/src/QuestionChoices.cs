/*
 * Holds one selectable choice text of a question; AnswersChoices collects the picked answers that
 * reference it and starts empty for new instances.
 */
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class QuestionChoices
    {
        public QuestionChoices()
        {
            AnswersChoices = new HashSet<AnswersChoices>();
        }

        public long Id { get; set; }
        public long QuestionId { get; set; }
        public string Text { get; set; }

        public virtual Question Question { get; set; }
        public virtual ICollection<AnswersChoices> AnswersChoices { get; set; }
    }
}
