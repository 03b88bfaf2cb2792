/*
 * Binds the XML export files to objects and turns them into the data model. Sites.xml becomes
 * Sites, each Boreholes.xml a BoreholeGroups, and the comment and question files become Comments
 * and QuestionFile. A Site's SiteBoreHoleGroups, SiteComments and SiteQuestions are ignored by the
 * serializer and must be filled (as SiteImport does) before ElementsNo or ConvertToData is used.
 * Conversion runs Site to TopLevelGroup and Borehole to SamplePoint, with Question and Alarm
 * converted per item. A comment list travels alongside to turn option ids into text, and a
 * PromptProvider numbers questions that have no text.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;

using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models
{

    /// <summary>
    /// Root of Sites.xml. An anonymous type with an empty namespace, so it binds to unprefixed
    /// elements.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class Sites
    {
        /// <summary>
        /// Each &lt;Site&gt; element directly under the root adds one entry; there is no wrapping
        /// list element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Site", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public List<Site> SiteList { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class BoreholeGroups
    {
        [XmlIgnore]
        System.Collections.Generic.List<string> CommentsList { get; set; }

        /// <summary>
        /// Each &lt;Group&gt; element directly under the root of Boreholes.xml adds one entry, kept
        /// in file order.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Group", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public List<Group> Groups { get; set; }

        /// <summary>
        /// Names come back in file order, including null names.
        /// </summary>
        public List<string> GetGroupNames()
        {
            List<string> toret = new List<string>();

            // Throws if Groups is null. The order here sets the order of second-level groups in
            // Site.ConvertToData.
            foreach (var group in Groups)
            {
                toret.Add(group.gname);
            }

            return toret;
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class Group
    {
        /// <summary>
        /// Group name taken from the attribute. SiteImport.GetSPForSitesGroup matches it exactly,
        /// and it becomes the SecondLevelGroup name.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("gname")]
        public string gname { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Borehole", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public List<Borehole> Boreholes { get; set; }

    }

    /// <summary>
    /// Selection changes notify the import screen to re-check whether import can start.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class Site : ViewModelBase
    {
        /// <summary>
        /// The site name does three jobs: it names the folder holding Boreholes.xml, it is the key
        /// GetSPForSitesGroup looks up, and it becomes TopLevelGroup.Name.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string name { get; set; }

        [System.Xml.Serialization.XmlElement("IDFilter")]
        public string IDFilter { get; set; }

        [System.Xml.Serialization.XmlElement("Description")]
        public string Description { get; set; }

        /// <summary>
        /// A file name inside the shared Comments folder, not comment text.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Comments")]
        public string Comments { get; set; }

        /// <summary>
        /// A file name inside the shared Questions folder. Its questions apply to the whole site.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Questions")]
        public string Questions { get; set; }

        private bool _isSelected;

        /// <summary>
        /// Not read from or written to XML, so every loaded site starts unselected.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsSelected
        {
            get 
            {
                return _isSelected;
            }
            set 
            {
                // Set stores the value and raises property change only when the value differs.
                Set(() => IsSelected, ref _isSelected, value);
                // Sent on every assignment, even when the value is unchanged. It goes after Set,
                // so receivers already see the new value. The empty string carries nothing; the
                // token alone routes the message.
                Messenger.Default.Send<string>("", UCMessengerTokens.CheckReadyToImport);
            }
        }


        /// <summary>
        /// Null straight after deserialization until SiteImport assigns it or an empty group list.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public BoreholeGroups SiteBoreHoleGroups { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Comments SiteComments { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public QuestionFile SiteQuestions { get; set; }

        /// <summary>
        /// Zero means not yet counted. The cache is never reset, so groups changed after the first
        /// read leave the count stale.
        /// </summary>
        private int _elementsNo;

        [System.Xml.Serialization.XmlIgnore]
        public int ElementsNo 
        { 
            get
            {
                // Counted once and cached: one for the site, plus one per group and each of its
                // boreholes. Two groups of 3 and 4 boreholes give 1 + 2 + 7 = 10.
                if (_elementsNo <= 0)
                {
                    _elementsNo = 1;
                    // Throws if SiteBoreHoleGroups or its Groups is null, or if any group has a
                    // null Boreholes list.
                    foreach (var item in SiteBoreHoleGroups.Groups)
                    {
                        _elementsNo++;
                        _elementsNo += item.Boreholes.Count();
                    }
                }

                return _elementsNo;
            }
        }

        /// <summary>
        /// Builds the top-level group with one second-level group per borehole group and the
        /// site-wide questions.
        /// </summary>
        public TopLevelGroup ConvertToData()
        {
            // Groups here carry only names. Sample points are built separately through
            // SiteImport.GetSPForSitesGroup.
            TopLevelGroup toreturn = new TopLevelGroup();

            toreturn.Name = this.name;
            // The site's IDFilter text is passed through unchanged as the top-level IdFormat.
            toreturn.IdFormat = this.IDFilter;
            toreturn.Groups = new SecondLevelGroupList();
            toreturn.Questions = new List<OBLAVIK.Melletor.GasAnalyserManager.Data.Question>();

            foreach (var group in SiteBoreHoleGroups.GetGroupNames())
            {
                toreturn.Groups.Add(new SecondLevelGroup() { Name = group });
            }

            // One provider per site, so default prompt numbers restart at 1 for each site.
            PromptProvider provider = new PromptProvider();

            foreach (var item in SiteQuestions.Questions)
            {
                // SiteQuestions.Questions must be non-null. A null or empty CommentList is allowed
                // and leaves option ids as raw strings.
                toreturn.Questions.Add(item.ConvertToData(SiteComments.CommentList, provider));
            }

            return toreturn;
        }

    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class Borehole
    {
        /// <summary>
        /// Read from the ID attribute. It becomes the sample point's Label.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("ID")]
        public string ID { get; set; }

        [System.Xml.Serialization.XmlElement("GA94")]
        public string GA94 { get; set; }

        [System.Xml.Serialization.XmlElement("GEM500")]
        public string GEM500 { get; set; }

        [System.Xml.Serialization.XmlElement("GEM2000")]
        public string GEM2000 { get; set; }

        [System.Xml.Serialization.XmlElement("GA2000")]
        public string GA2000 { get; set; }

        [System.Xml.Serialization.XmlElement("BioGas")]
        public string BioGas { get; set; }

        [System.Xml.Serialization.XmlElement("OrificeDiameter")]
        public float OrificeDiameter { get; set; }

        [System.Xml.Serialization.XmlElement("ReadPressure")]
        public string ReadPressure { get; set; }

        [System.Xml.Serialization.XmlElement("ReadPressure2")]
        public string ReadPressure2 { get; set; }

        [System.Xml.Serialization.XmlElement("CiriaMode")]
        public string CiriaMode { get; set; }

        /// <summary>
        /// Wrapped as &lt;Questions&gt;&lt;Question/&gt;&lt;/Questions&gt;, so the list binds only
        /// if that wrapper is present in the borehole.
        /// </summary>
        [System.Xml.Serialization.XmlArray("Questions")]
        [System.Xml.Serialization.XmlArrayItem("Question", typeof(Question))]
        public List<Question> Questions { get; set; }

        [System.Xml.Serialization.XmlElement("PumpRunTime")]
        public int PumpRunTime { get; set; }

        [System.Xml.Serialization.XmlElement("InternalFlow")]
        public string InternalFlow { get; set; }

        /// <summary>
        /// Stored as the SamplePointType option value, not as the DeviceType name.
        /// </summary>
        [System.Xml.Serialization.XmlElement("DeviceType")]
        public int DeviceType { get; set; }

        [System.Xml.Serialization.XmlElement("FlowDevice")]
        public int FlowDevice { get; set; }

        [System.Xml.Serialization.XmlElement("COWithHighH2S")]
        public string COWithHighH2S { get; set; }

        [System.Xml.Serialization.XmlElement("PipeDiameter")]
        public float PipeDiameter { get; set; }

        [System.Xml.Serialization.XmlElement("Latitude")]
        public float Latitude { get; set; }

        [System.Xml.Serialization.XmlElement("Longitude")]
        public float Longitude { get; set; }

        [System.Xml.Serialization.XmlElement("Info")]
        public string Info { get; set; }

        /// <summary>
        /// Wrapped as &lt;Alarms&gt;&lt;Alarm/&gt;&lt;/Alarms&gt;. Each entry's ch attribute picks
        /// the channel it applies to.
        /// </summary>
        [System.Xml.Serialization.XmlArray("Alarms")]
        [System.Xml.Serialization.XmlArrayItem("Alarm", typeof(Alarm))]
        public List<Alarm> Alarms { get; set; }



        /// <summary>
        /// Alarms for channels missing from channels are silently dropped; Alarms and Questions
        /// must not be null.
        /// </summary>
        public SamplePoint ConvertToData(int top, int second, List<Comment> CommentList, int order,ChannelCollection channels)
        {
            SamplePoint toUpdate = new SamplePoint();

            toUpdate.Label = this.ID;
            // Parent ids are stored as given. SiteImport passes 0 for both, and order is the
            // borehole's index within its group.
            toUpdate.ParentTopLevelGroupId = top;
            toUpdate.ParentSecondLevelGroupId = second;
            toUpdate.Order = order;

            var alarms = new List<AlarmTargetSetting>();

            foreach (var item in Alarms)
            {
                // The first channel whose GAM1ChannelId equals the alarm's ch is used. For
                // example, ch 3 matches the channel with GAM1ChannelId 3, and that channel's Id
                // becomes the alarm's ChannelId.
                var actual = channels.FirstOrDefault(x => x.GAM1ChannelId == item.ch);
                if (actual != null)
                    alarms.Add(item.ConvertToData(actual));
            }

            toUpdate.ChannelAlarmList = alarms;

            var questions = new List<OBLAVIK.Melletor.GasAnalyserManager.Data.Question>();
            // A fresh provider per sample point, so default prompts restart numbering for each
            // borehole.
            var promptProvider = new PromptProvider();

            foreach (var item in Questions)
            {
                questions.Add(item.ConvertToData(CommentList,promptProvider));
            }
            toUpdate.QuestionList = questions;

            // Each field becomes one property entry tagged with its data type. Integers and option
            // codes go in as ints, coordinates and diameters as floats, and none is range-checked.
            toUpdate.PropertyList.Add(new SamplePointPropertyValue() { PropertyTypeId = PropertyTypes.PumpRunTime, PropertyDataTypeId = PropertyDataTypes.Integer, Value = PumpRunTime });
            toUpdate.PropertyList.Add(new SamplePointPropertyValue() { PropertyTypeId = PropertyTypes.SamplePointType, PropertyDataTypeId = PropertyDataTypes.Option, Value = DeviceType });
            toUpdate.PropertyList.Add(new SamplePointPropertyValue() { PropertyTypeId = PropertyTypes.FlowDeviceType, PropertyDataTypeId = PropertyDataTypes.Option, Value = FlowDevice });
            toUpdate.PropertyList.Add(new SamplePointPropertyValue() { PropertyTypeId = PropertyTypes.Latitude, PropertyDataTypeId = PropertyDataTypes.FloatingPoint, Value = Latitude });
            toUpdate.PropertyList.Add(new SamplePointPropertyValue() { PropertyTypeId = PropertyTypes.Longitude, PropertyDataTypeId = PropertyDataTypes.FloatingPoint, Value = Longitude });
            toUpdate.PropertyList.Add(new SamplePointPropertyValue() { PropertyTypeId = PropertyTypes.PipeDiameter, PropertyDataTypeId = PropertyDataTypes.FloatingPoint, Value = PipeDiameter });
            toUpdate.PropertyList.Add(new SamplePointPropertyValue() { PropertyTypeId = PropertyTypes.OrificeDiameter, PropertyDataTypeId = PropertyDataTypes.FloatingPoint, Value = OrificeDiameter });
            // InternalFlow is stored under the Questions property type as 1 or 0; only the exact
            // string "True" counts.
            toUpdate.PropertyList.Add(new SamplePointPropertyValue() { PropertyTypeId = PropertyTypes.Questions, PropertyDataTypeId = PropertyDataTypes.Option, Value = InternalFlow == "True" ? 1 : 0 });

            // Bit flags: ReadPressure adds 1, ReadPressure2 adds 2, so both give 3 and neither
            // gives 0.
            int pressurepoints = 0;

            if (ReadPressure == "True")
                pressurepoints++;
            if (ReadPressure2 == "True")
                pressurepoints += 2;

            toUpdate.PropertyList.Add(new SamplePointPropertyValue()
            {
                PropertyTypeId = PropertyTypes.ReadFlow,
                PropertyDataTypeId = PropertyDataTypes.Option,
                Value = pressurepoints
            });

            
            return toUpdate;
        }

    }

    /// <summary>
    /// One &lt;Question&gt; element. Bound both inside a borehole and inside a site question file,
    /// and converted the same way in both.
    /// </summary>
    [System.Serializable()]
    public class Question
    {
        [System.Xml.Serialization.XmlElement("QuestionType")]
        public string QuestionType { get; set; }

        [System.Xml.Serialization.XmlElement("QuestionText")]
        public string QuestionText { get; set; }

        [System.Xml.Serialization.XmlElement("Comments")]
        public string Comments { get; set; }

        [System.Xml.Serialization.XmlElement("AnswerFormat")]
        public string AnswerFormat { get; set; }

        [System.Xml.Serialization.XmlElement("UoM")]
        public string UoM { get; set; }

        public OBLAVIK.Melletor.GasAnalyserManager.Data.Question ConvertToData(List<Comment> CommentList, PromptProvider provider)
        {

            // Prompts are consumed from the provider only for questions without text, so numbering
            // skips texted ones.
            var prompt = QuestionText == null ? provider.GetNextPrompt(this.QuestionType) : QuestionText;

            // Type strings are matched case-sensitively. A null or unknown type gives a plain
            // Question carrying only the prompt, so AnswerFormat, UoM and Comments are dropped.
            switch (this.QuestionType)
            {
                case "Alphanumeric":
                    return new AlphanumericQuestion() { Prompt = prompt };
                case "Numeric":
                    // AnswerFormat and UoM are passed on as raw strings without parsing.
                    return new NumericQuestion() { Prompt = prompt, Format = AnswerFormat, UoM = UoM};
                case "OneComment":
                    // OneComment gives a single-choice question and SelectedComments a
                    // multiple-choice one. Both take their options from the Comments id list.
                    return new SingleChoiceQuestion {Prompt = prompt, OptionList = GetQuestionOption(CommentList) };
                case "SelectedComments":
                    return new MultipleChoiceQuestion { Prompt = prompt, OptionList = GetQuestionOption(CommentList) };
                default:
                    return new OBLAVIK.Melletor.GasAnalyserManager.Data.Question() {Prompt = prompt };
            }
        }

        /// <summary>
        /// Comments is a comma list of comment ids; each is swapped for its text when a comment
        /// list is present, otherwise the raw ids are returned.
        /// </summary>
        public List<string> GetQuestionOption(List<Comment> CommentList)
        {
            // Throws if Comments is null. Split always returns at least one element ("" gives
            // [""]), so Options.Any() is always true. For example, "1,2" with comments 1="Dry" and
            // 2="Wet" yields ["Dry","Wet"].
            List<string> Options = Comments.Split(',').ToList();

            List<string> toret = new List<string>();

            // Options are swapped for text only when a non-empty comment list exists; otherwise
            // the split ids are returned as they are.
            if (CommentList != null && CommentList.Any() && Options.Any())
            {
                foreach (var item in Options)
                {
                    // Throws if an id has no matching comment; ids are matched exactly, so spaces
                    // after commas stop a match.
                    string strtoRet = CommentList.Find(x => x.id == item).Value;
                    toret.Add(strtoRet);
                }
            }
            else
                return Options;
            
            return toret;
        }
    }

    [System.Serializable()]
    public class Alarm
    {
        /// <summary>
        /// Channel number from the ch attribute. Borehole.ConvertToData compares it with
        /// GAM1ChannelId, and alarms with no match are skipped.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("ch")]
        public int ch { get; set; }
        [System.Xml.Serialization.XmlElement("rule")]
        public string rule { get; set; }

        [System.Xml.Serialization.XmlElement("type")]
        public string type { get; set; }

        [System.Xml.Serialization.XmlElement("lower")]
        public float lower { get; set; }

        [System.Xml.Serialization.XmlElement("upper")]
        public float upper { get; set; }


        /// <summary>
        /// Unknown rule strings leave Rule and values at their defaults; any type other than
        /// "Alarm" becomes a target.
        /// </summary>
        public AlarmTargetSetting ConvertToData(OBLAVIK.Melletor.GasAnalyserManager.Data.Channel actual)
        {
            var toreturn = new AlarmTargetSetting();

            toreturn.ChannelId = actual.Id;
            // Only the exact, case-sensitive "Alarm" makes an alarm; null and any other text
            // become Target.
            toreturn.Type = this.type == "Alarm" ? AlarmTargetTypes.Alarm : AlarmTargetTypes.Target;
            switch (rule)
            {
                // GreaterThan uses only upper. With upper 50 the result is Above with Value1 50,
                // and Value2 keeps its default.
                case "GreaterThan": 
                    {
                        toreturn.Rule = TriggerRules.Above;

                        toreturn.Value1 = upper;
                    }
                    break;
                // LowerThan uses only lower. With lower 5 the result is Below with Value1 5.
                case "LowerThan":
                    {
                        toreturn.Rule = TriggerRules.Below;

                        toreturn.Value1 = lower;
                    }
                    break;
                // With lower 10 and upper 20 the result is Between 10 and 20. Both bounds are
                // copied as given, without checking that lower is below upper.
                case "InsideOf":
                    {
                        toreturn.Rule = TriggerRules.Between;

                        toreturn.Value1 = lower;
                        toreturn.Value2 = upper;
                    }
                    break;
                // Same bounds layout as InsideOf, but with the OutsideOf rule.
                case "OutsideOf":
                    {
                        toreturn.Rule = TriggerRules.OutsideOf;
                        toreturn.Value1 = lower;
                        toreturn.Value2 = upper;
                    }
                    break;
            }


            return toreturn;
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class Comments
    {
        /// <summary>
        /// A public field rather than a property. IsNullable lets a comment element marked xsi:nil
        /// become a null entry in the list.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Comment", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public System.Collections.Generic.List<Comment> CommentList;
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class Comment
    {
        /// <summary>
        /// Matched exactly, with case and spaces counting, against each id split from a question's
        /// Comments list.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string id { get; set; }
        /// <summary>
        /// The element's text content. It becomes the option text shown for that id.
        /// </summary>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value { get; set; }
    }


    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class QuestionFile
    {
        [System.Xml.Serialization.XmlElement("CommentFile")]
        public string CommentFile { get; set; }

        /// <summary>
        /// Site-wide questions, wrapped in a &lt;Questions&gt; element. Site.ConvertToData converts
        /// them in order with one shared PromptProvider.
        /// </summary>
        [System.Xml.Serialization.XmlArray("Questions")]
        [System.Xml.Serialization.XmlArrayItem("Question", typeof(Question))]
        public List<Question> Questions { get; set; }
    }

}
