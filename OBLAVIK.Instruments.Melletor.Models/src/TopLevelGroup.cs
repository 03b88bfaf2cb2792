/*
 * The constructor sets all four related collections to empty HashSets, so code can add to them on
 * a new group without first checking for null.
 */
using System.Collections.Generic;
using OBLAVIK.Instruments.Melletor.Models;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class TopLevelGroup
    {
        public TopLevelGroup()
        {
            Answers = new HashSet<Answers>();
            SamplePoints = new HashSet<SamplePoints>();
            SecondLevelGroup = new HashSet<SecondLevelGroup>();
            SiteQuestionUsage = new HashSet<SiteQuestionUsage>();
        }
    }
}
