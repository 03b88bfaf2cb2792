/*
 * Models the questions a sample point can ask: a base class plus alphanumeric, numeric, single
 * choice and multiple choice kinds, each reporting its kind through an overridden QuestionType. A
 * JSON list of questions is read back into the right subclasses by the value of QuestionType.
 * Equality is by content: prompt and kind, with choice questions also comparing their options in
 * order.
 */
using JsonSubTypes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    /// <summary>
    /// JsonSubtypes reads the QuestionType property of each JSON object and builds the subclass
    /// mapped to its value; the base class itself reports None.
    /// </summary>
    [JsonConverter(typeof(JsonSubtypes), "QuestionType")]
    [JsonSubtypes.KnownSubType(typeof(AlphanumericQuestion), "Alphanumeric")]
    [JsonSubtypes.KnownSubType(typeof(NumericQuestion), "Numeric")]
    [JsonSubtypes.KnownSubType(typeof(SingleChoiceQuestion), "SingleChoice")]
    [JsonSubtypes.KnownSubType(typeof(MultipleChoiceQuestion), "MultipleChoice")]
    public class Question
    {
        public virtual QuestionTypes QuestionType
        {
            get { return QuestionTypes.None; }
        }
        public string Prompt { get; set; }

        /// <summary>
        /// The hash combines prompt and kind, matching Equals, so equal questions hash alike; a
        /// null prompt counts as 0.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = Prompt == null ? 0 : Prompt.GetHashCode();
            return QuestionType.GetHashCode() ^ hash;
        }

        public override bool Equals(object obj)
        {
            Question q = obj as Question;
            if (q == null)
                return false;
            return q.Prompt == Prompt && q.QuestionType == QuestionType;
        }
    }

    public class AlphanumericQuestion : Question
    {
        public override QuestionTypes QuestionType
        {
            get { return QuestionTypes.Alphanumeric; }
        }
    }

    public class NumericQuestion : Question
    {
        public override QuestionTypes QuestionType
        {
            get { return QuestionTypes.Numeric; }
        }
        public string Format { get; set; }
        public string UoM { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
    }

    public abstract class ChoiceQuestion : Question
    {
        /// <summary>
        /// This is not serialized, so after reading JSON its value comes from the constructor: true
        /// for MultipleChoiceQuestion and false for SingleChoiceQuestion.
        /// </summary>
        [JsonIgnore]
        public bool CanSelectMultiple { get; set; }
        public List<string> OptionList { get; set; }

        public override int GetHashCode()
        {
            int hash = Prompt == null ? 0 : Prompt.GetHashCode();
            // The options are joined with newlines before hashing, so the same options in the same
            // order always give the same hash.
            int hash2 = OptionList == null ? 0 : string.Join("\n", OptionList).GetHashCode();
            return QuestionType.GetHashCode() ^ hash ^ hash2;
        }

        public override bool Equals(object obj)
        {
            ChoiceQuestion q = obj as ChoiceQuestion;
            if (q == null || !base.Equals(obj))
                return false;
            // Two null lists count as equal; otherwise both must be present and hold the same
            // strings in the same order, so [a,b] differs from [b,a].
            return OptionList == null ? q.OptionList == null : q.OptionList != null && OptionList.SequenceEqual(q.OptionList);
        }
    }

    public class SingleChoiceQuestion : ChoiceQuestion
    {
        public override QuestionTypes QuestionType
        {
            get { return QuestionTypes.SingleChoice; }
        }
    }

    public class MultipleChoiceQuestion : ChoiceQuestion
    {
        public MultipleChoiceQuestion()
        {
            CanSelectMultiple = true;
        }

        public override QuestionTypes QuestionType
        {
            get { return QuestionTypes.MultipleChoice; }
        }
    }

    /// <summary>
    /// Adds a numeric ID that takes no part in equality, which still compares prompt and kind only.
    /// </summary>
    public class AnsweredQuestion : Question
    {
        public UInt32 ID { get; set; }
    }
}
