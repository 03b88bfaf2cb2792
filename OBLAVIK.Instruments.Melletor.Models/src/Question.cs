/*
 * Defines one question: its type, prompt, format, unit and optional bounds. It also holds the
 * choices it offers, the answers given to it, and where it is used for sites and sample points.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class Question
    {
        /// <summary>
        /// All six collections start empty, so children can be attached before any load.
        /// </summary>
        public Question()
        {
            AnswersChoices = new HashSet<AnswersChoices>();
            AnswersNumeric = new HashSet<AnswersNumeric>();
            AnswersString = new HashSet<AnswersString>();
            QuestionChoices = new HashSet<QuestionChoices>();
            SiteQuestionUsage = new HashSet<SiteQuestionUsage>();
            SpquestionUsage = new HashSet<SpquestionUsage>();
        }

        /// <summary>
        /// The key property is QuestionId rather than Id, unlike most classes here.
        /// </summary>
        public long QuestionId { get; set; }
        public long Type { get; set; }
        public string Prompt { get; set; }
        public string Format { get; set; }
        public string UoM { get; set; }
        /// <summary>
        /// Min and Max are separate nullable values, so a question can carry neither, one or both.
        /// </summary>
        public double? Min { get; set; }
        public double? Max { get; set; }
        public long? IsDeleted { get; set; }

        public virtual QuestionTypes TypeNavigation { get; set; }
        public virtual ICollection<AnswersChoices> AnswersChoices { get; set; }
        public virtual ICollection<AnswersNumeric> AnswersNumeric { get; set; }
        public virtual ICollection<AnswersString> AnswersString { get; set; }
        public virtual ICollection<QuestionChoices> QuestionChoices { get; set; }
        public virtual ICollection<SiteQuestionUsage> SiteQuestionUsage { get; set; }
        public virtual ICollection<SpquestionUsage> SpquestionUsage { get; set; }
    }
}
