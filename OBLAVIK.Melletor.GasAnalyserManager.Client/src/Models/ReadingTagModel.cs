/*
 * Wraps one reading tag for data entry: it builds the prompt text, offers the tag type's options,
 * checks each answer against the tag's data type, and writes the converted value into Tag.Value.
 * Setting Answer is the single path for input: it validates, converts through SetValue, stores the
 * result and broadcasts TagAnswerUpdated. For option tags, choosing OptionAnswer forwards the
 * option's Id into Answer. Both constructors preselect the first option, so a new option tag
 * starts with a value.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class ReadingTagModel : ModelBase
    {
        private ReadingTagOption optionAnswer;
        private object _answer;

        public ReadingTag Tag { get; private set; }
        public string Prompt
        {
            get
            {
                // A required tag with prompt "Depth" shows "Depth *", and an optional one shows
                // "Depth " with a trailing space.
                return $"{Tag.TagType.Prompt} {(IsRequired ? "*" : "")}";
            }
        }

        public string UOM { get; set; }

        public ReadingTagOption OptionAnswer
        {
            get
            {
                return optionAnswer;
            }
            set
            {
                Set(() => OptionAnswer, ref optionAnswer, value);
                // Routes the chosen option's Id through Answer, so option choices are validated,
                // written to Tag.Value and broadcast the same way as typed answers.
                Answer = value.Id;
            }
        }

        public object Answer
        {
            get
            {
                return GetValue();
            }
            set
            {
                // Validation runs on the raw input before conversion, so errors describe what was
                // entered even when SetValue falls back to 0.
                Validate(value);
                var val = SetValue(value);
                Set(() => Answer, ref _answer, val);
                // Sent on every assignment, even when the value is unchanged.
                Messenger.Default.Send("", Helpers.MessengerTokens.TagAnswerUpdated);
            }
        }

        public bool IsRequired
        {
            get
            {
                return Tag.TagType.isRequired;
            }
        }

        public bool ShowOptions
        {
            get
            {
                return Tag.TagType.Type == ReadingTagDataType.Option;
            }
        }

        public bool ReadyToSave
        {
            get
            {
                // An optional tag is always ready; a required one needs a non-null Answer and
                // IsValid to be true.
                return (!IsRequired || (IsRequired && Answer != null && IsValid));
            }
        }

        public ObservableCollection<ReadingTagOption> Options { get; set; }

        private void Validate(object value)
        {
            var valString = Convert.ToString(value);
            switch (Tag.TagType.Type)
            {
                // Types not listed here are accepted without any check.
                default: return;
                case ReadingTagDataType.Text:
                    ValidateString(nameof(Answer), valString, true);
                    break;
                case ReadingTagDataType.Int:
                    ValidateInt(nameof(Answer), valString);
                    break;
                case ReadingTagDataType.Float:
                    ValidateSingle(nameof(Answer), valString);
                    break;
                case ReadingTagDataType.Option:
                    // Option errors are filed under OptionAnswer rather than under Answer.
                    ValidateOption(nameof(OptionAnswer), valString);
                    break;
            }
        }

        /// <summary>
        /// Treats an unparsable value or -1 as no selection; any other integer clears the error
        /// recorded for property v.
        /// </summary>
        public void ValidateOption(string v, string s)
        {
            RemoveError(v);
            if (int.TryParse(s, out var value) && value != -1) RemoveError(v);
            else AddError(v, "No option selected");
        }

        public ReadingTagModel(ReadingTagType type, string uom)
        {
            UOM = uom;
            Options = new ObservableCollection<ReadingTagOption>();
            Tag = new ReadingTag() { TagActivity = TagActivity.NONE, TagType = type };
            if (ShowOptions)
            {
                foreach (var o in type.Data)
                {
                    Options.Add(o);
                }
                // First throws when the tag type has no options. Assigning here runs the full
                // Answer path, so Tag.Value holds the first option's Id.
                OptionAnswer = Options.First();
            }
        }

        /// <summary>
        /// Unlike the other constructor, UOM stays unset and the given tag is kept with its
        /// existing activity; for option tags, selecting the first option overwrites Tag.Value with
        /// that option's Id.
        /// </summary>
        public ReadingTagModel(ReadingTag tag)
        {
            Options = new ObservableCollection<ReadingTagOption>();
            Tag = tag;
            if (ShowOptions)
            {
                foreach (var o in tag.TagType.Data)
                {
                    Options.Add(o);
                }
                OptionAnswer = Options.First();
            }
        }

        private object GetValue()
        {
            // Text answers come back as strings; every other type returns the stored object as
            // SetValue produced it.
            if (_answer == null) { return _answer; }
            else
            {
                if (Tag.TagType.Type == ReadingTagDataType.Text)
                {
                    return Convert.ToString(_answer);
                }
                else
                {
                    return _answer;
                }
            }
        }

        private object SetValue(object value)
        {
            // Returns what Answer stores, and writes Tag.Value only when conversion succeeds.
            var val = Convert.ToString(value);
            switch (Tag.TagType.Type)
            {
                case ReadingTagDataType.Int:
                case ReadingTagDataType.Option:
                    // Int and Option keep the parsed number in Tag.Value but return the text. So
                    // "42" stores 42 and Answer reads back "42", while "4.2" returns 0 and leaves
                    // Tag.Value as it was.
                    if (int.TryParse(val, out var iResult))
                    {
                        Tag.Value = Convert.ToInt32(val);
                        return val;
                    }
                    else
                    {
                        return 0;
                    }
                case ReadingTagDataType.Float:
                    if (value == null) return null;
                    // A double is taken as it is; other inputs are parsed from their text. For
                    // example, "3.5" stores 3.5 and returns the original "3.5" object, while "abc"
                    // returns 0 and leaves Tag.Value unchanged.
                    if (value.GetType() == typeof(double))
                    {
                        Tag.Value = (double)value;
                        return value;
                    }
                    if (double.TryParse(val, out var result))
                    {
                        Tag.Value = result;
                        return value;
                    }
                    else
                    {
                        return 0;
                    }
                case ReadingTagDataType.Text:
                    Tag.Value = value;
                    return Convert.ToString(value);
                default:
                    Tag.Value = value;
                    return value;
            }

        }
    }
}
