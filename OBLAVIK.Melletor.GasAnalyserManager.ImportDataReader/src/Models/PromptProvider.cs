/*
 * Hands out numbered prompt ids per question type, each type with its own counter starting at 1.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models
{
    public class PromptProvider
    {
        private Dictionary<string, int> Counters;

        public PromptProvider()
        {
            Counters = new Dictionary<string, int>();

            Counters.Add("Alphanumeric", 1);
            Counters.Add("Numeric", 1);
            Counters.Add("OneComment", 1);
            Counters.Add("SelectedComments", 1);
            Counters.Add("None", 1);
        }

        public string GetNextPrompt(string questionType)
        {
            // For example, two calls with Numeric return Numeric-1 then Numeric-2; a type not
            // among the five keys throws KeyNotFoundException.
            String uniquePromptId = String.Format("{0}-{1}", questionType, Counters[questionType]);

            Counters[questionType]++;

            return uniquePromptId;
        }
    }
}
