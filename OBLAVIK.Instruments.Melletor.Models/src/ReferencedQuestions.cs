/*
 * Carries only a nullable question id and has no Id property.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ReferencedQuestions
    {
        public long? QuestionId { get; set; }
    }
}
