/*
 * Groups answers under one id; the constructor starts Answers empty so callers can add to it at
 * once.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class AnswerSet
    {
        public uint Id { get; set; }
        public List<Answer> Answers { get; set; }

        public AnswerSet()
        {
            Answers = new List<Answer>();
        }
    }
}
