/*
 * Converts a deserialised question element into one of the data model's question types, chosen by
 * its type string, and converts a trigger list into a JSON alarm array. Numeric questions take
 * their range from the digit mask in Format. The two comment-choice types take their options from
 * the caller's comment list by position, using the values in Index. Device conversion sends
 * "Alarms" entries to ConvertAlarms and every other entry to ConvertToData, which relies on a null
 * result to skip an entry.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models
{
    [XmlRoot(ElementName = "Question")]
    public class LSGAMQuestion
    {
        [XmlAttribute(AttributeName = "type")]
        public string QuestionType { get; set; }

        [XmlElement(ElementName = "Text")]
        public string Prompt { get; set; }

        [XmlElement(ElementName = "Format")]
        public string Format { get; set; }

        [XmlElement(ElementName = "Units")]
        public string Units { get; set; }

        /// <summary>
        /// Each repeated Index element is a position in the comment list passed to ConvertToData;
        /// only the two comment-choice types read it.
        /// </summary>
        [XmlElement]
        public List<int> Index { get; set; }
        /// <summary>
        /// Read as the alarm list that device conversion turns into the alarms property when the
        /// question type is "Alarms".
        /// </summary>
        [XmlElement(ElementName = "Trigger")]
        public LSGAMAlarms Alarms { get; set; }

        /// <summary>
        /// Derives the range from a digit mask, after dropping '?' and turning 'X' into '#'. "##.#"
        /// gives -99.9 to 99.9, "+##" gives 0 to 99, "-#.##" gives -9.99 to 0.
        /// </summary>
        private (double, double) GetMinMaxFromFormat()
        {
            // A Numeric question with no Format element makes this line throw before any question
            // is built.
            string format = Format.Replace("?", "").Replace("X", "#").Trim();

            bool negativeOnly = format.StartsWith("-");
            bool positiveOnly = format.StartsWith("+");

            // The sign is cut off before splitting, so "+##" counts two integer digits rather than
            // three.
            string[] split = (negativeOnly || positiveOnly ? format.Substring(1) : format).Split('.');

            int integers = split[0].Length;
            int numDecimals = split.Length > 1 ? split[1].Length : 0;

            // For "#.##" there is 1 integer digit and 2 decimals, so 10 - 0.01 gives a maximum of
            // 9.99.
            double tempMax = Math.Pow(10, integers) - Math.Pow(10, -numDecimals);
            double min;

            if (negativeOnly)
            {
                min = -tempMax;
                // A negative-only mask mirrors the range: "-#.##" ends with min -9.99 and max 0.
                tempMax = 0;
            }

            else if (positiveOnly)
            {
                min = 0;
            }

            else
            {
                min = -tempMax;
            }

            return (min, tempMax);
        }

        /// <summary>
        /// Returns null for "None" or any unknown type so callers can skip it. A blank prompt is
        /// replaced by a default, and the replacement stays on this object.
        /// </summary>
        public Data.Question ConvertToData(List<string> CommentList)
        {
            switch (QuestionType)
            {
                case "AlphaNumeric":
                    if (string.IsNullOrWhiteSpace(Prompt))
                    {
                        Prompt = "Question";
                    }
                    return new AlphanumericQuestion() { Prompt = Prompt };
                case "Numeric":
                    // The range is worked out before the prompt check, so a missing Format throws
                    // even when the prompt is filled in.
                    var (min, max) = GetMinMaxFromFormat();
                    if(string.IsNullOrWhiteSpace(Prompt))
                    {
                        Prompt = "Question";
                    }
                    return new NumericQuestion()
                    {
                        Prompt = Prompt,
                        Format = Format.Replace("?", "").Replace("X", "#"),
                        UoM = Units,
                        Max = max,
                        Min = min
                    };
                case "ExclusiveComments":
                    if (string.IsNullOrWhiteSpace(Prompt))
                    {
                        Prompt = "Select comment";
                    }
                    var singleQ = new SingleChoiceQuestion() { Prompt = Prompt, OptionList = new List<string>()};
                    // Indexes outside the comment list are dropped silently.
                    foreach (int i in Index)
                    {
                        if (i >= 0 && i < CommentList.Count)
                        {
                            // Options follow the order of Index, and a repeated index adds the
                            // same comment twice.
                            singleQ.OptionList.Add(CommentList[i]);
                        }
                    }
                    return singleQ;
                case "SelectComments":
                    if (string.IsNullOrWhiteSpace(Prompt))
                    {
                        Prompt = "Select comments";
                    }
                    var multiQ = new MultipleChoiceQuestion() { Prompt = Prompt, OptionList = new List<string>() };
                    for (int i = 0; i < Index.Count; i++)
                    {
                        int commentIndex = Index[i];
                        // Indexes outside the comment list are dropped silently.
                        if (commentIndex >= 0 && commentIndex < CommentList.Count)
                        {
                            multiQ.OptionList.Add(CommentList[commentIndex]);
                        }
                    }
                    return multiQ;
                case "None":
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Deriving from List lets the serialiser read each repeated child of Trigger straight into
    /// this collection.
    /// </summary>
    public class LSGAMAlarms : List<LSGAMAlarm>
    {
        /// <summary>
        /// Alarms whose channel name matches no known channel are left out; the result is a JSON
        /// array, "[]" when none match.
        /// </summary>
        public string ConvertAlarms(ChannelCollection channels)
        {
            var alarms = new List<AlarmTargetSetting>();
            foreach (var v in this)
            {
                // Alarms are matched to channels by exact, case-sensitive name equality.
                var channel = channels.Find(x => x.Name == v.Channel);
                if (channel != null)
                {
                    alarms.Add(v.ConvertData(channel));
                }
            }
            var json = JsonConvert.SerializeObject(alarms, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
            });

            return json;
        }
    }
}
