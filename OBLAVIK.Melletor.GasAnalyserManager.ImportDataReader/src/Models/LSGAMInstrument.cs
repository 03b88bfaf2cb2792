/*
 * Models an instrument element read from XML with its name, its comment list and its site
 * questions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models
{
    [XmlRoot(ElementName = "Instrument")]
    public class LSGAMInstrument
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlArrayItem(ElementName = "Comment")]
        public List<string> Comments { get; set; }

        private List<string> actualComments;

        [XmlIgnore]
        public List<string> ActualComments
        {
            get
            {
                // Once built, the list is reused, so later changes to Comments are not reflected
                // here.
                if (actualComments != null)
                    return actualComments;
                actualComments = new List<string>();

                foreach (var item in Comments)
                {
                    // Null and empty entries are dropped, so A, empty, B yields A and B.
                    if (!String.IsNullOrEmpty(item))
                        actualComments.Add(item);
                }
    
                return actualComments;
            }
        }

        [XmlArrayItem(ElementName = "Question")]
        public List<LSGAMQuestion> SiteQuestions { get; set; }

        public bool ContainsQuestions()
        {
            // True when at least one question has a type other than None; an empty list gives
            // false.
            return SiteQuestions.Any(x => x.QuestionType != "None");
        }
    }
}
