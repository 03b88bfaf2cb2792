/*
 * Pairs the text given in reply to a question with an answer id and the question that was
 * answered.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class Answer
    {
        public uint AnswerId { get; set; }
        public List<string> Text { get; set; }
        public AnsweredQuestion Question { get; set; }

        /// <summary>
        /// Text starts empty so answer lines can be added without a null check.
        /// </summary>
        public Answer()
        {
            Text = new List<string>();
        }

        public override string ToString()
        {
            // Reads Question.Prompt and Question.ID, so Question must be set before this is
            // called.
            return string.Format("{0} ({1}) = {2} ({3})", Question.Prompt, Question.ID, Text, AnswerId);
        }
    }
}
