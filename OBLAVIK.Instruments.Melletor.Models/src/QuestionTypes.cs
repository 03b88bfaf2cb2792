/*
 * A lookup of question types, each with an id, a type code and a description, plus the questions
 * that use it.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class QuestionTypes
    {
        public QuestionTypes()
        {
            Question = new HashSet<Question>();
        }

        public long Id { get; set; }
        public long Type { get; set; }
        public string Description { get; set; }

        public virtual ICollection<Question> Question { get; set; }
    }
}
