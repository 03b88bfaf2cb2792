/*
 * Models the choice of sample point when entering a new reading. There is one
 * ReadingGroupSelection per second-level group, listing a new-point entry followed by the group's
 * existing points. The new entry wraps a fresh SamplePoint whose label the user types. Each edit
 * is copied into that point, checked against the group's label mask and a length limit, and
 * announced on UpdateSelectedReadingSP and CheckCanUpdateReadingSP; existing points are wrapped as
 * they are and never validated.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class ReadingGroupSelection : ModelBase
    {
        public int TopId;
        public int SecId;
        SamplePointProfile spp;
        string pattern;

        public bool SPLoaded { get; set; }

        public string GroupLabel
        {
            get;
            set;
        }

        /// <summary>
        /// The new-point entry always comes first; existing points follow only when the group
        /// reports them loaded, otherwise LoadSpCollection adds them later.
        /// </summary>
        public ReadingGroupSelection(TopLevelGroupModel t, SecondLevelGroupModel s, int max)
        {
            TopId = t.Id;
            SecId = s.Id;
            spp = s.Config.SPP.Profile;
            GroupLabel = t.Name + "/" + s.Name;
            SelectableSP = new List<ReadingSPSelection>();
            pattern = s.LabelMask;
            SelectableSP.Add(new ReadingSPSelectionNew(TopId, SecId, spp, pattern, max));                      

            SPLoaded = s.SPLoaded;
            if(SPLoaded)
            {
                foreach(var j in s.SamplePoints)
                {
                    SelectableSP.Add(new ReadingSPSelectionExt(j.GetSamplePoint()));
                }
            }          
        }

        /// <summary>
        /// Rebuilds the list in the constructor's order with a freshly created new-point entry, so
        /// a label typed into the old entry is discarded.
        /// </summary>
        public void LoadSpCollection(SamplePointCollection spc, int max)
        {
            SPLoaded = true;
            SelectableSP.Clear();
            SelectableSP.Add(new ReadingSPSelectionNew(TopId, SecId, spp, pattern, max));
            foreach (SamplePoint item in spc)
            {
                SelectableSP.Add(new ReadingSPSelectionExt(item));
            }
        }

        public List<ReadingSPSelection> SelectableSP { get; set; }

        /// <summary>
        /// returns string containing group name
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // A top-level group A and second-level group B give A/B.
            return GroupLabel;
        }

        
    }

    /// <summary>
    /// base class to store sp data
    /// </summary>
    public class ReadingSPSelection : ModelBase
    {
        public SamplePoint SP { get; set; }
        public int maxsize;
        public string pattern;
        string spLabel;
        public string SPLabel
        {
            get
            {
                return spLabel;
            }
            set
            {
                Set(() => SPLabel, ref spLabel, value);
                // Only the new entry writes through to SP and is validated; existing entries just
                // store the label.
                if(isNew)
                {
                    SP.Label = value;
                    ValidateStringVsPattern("SPLabel", value, pattern, maxsize);
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(this, MessengerTokens.UpdateSelectedReadingSP);
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send("", MessengerTokens.CheckCanUpdateReadingSP);
                }
            }
        }
        public bool isNew { get; set; }
    }

    public class ReadingSPSelectionNew : ReadingSPSelection
    {
        public ReadingSPSelectionNew(int top, int sec, SamplePointProfile p, string ptn, int max)
        {
            SP = new SamplePoint(-1, top, sec, p, "");
            isNew = true;
            pattern = ptn;
            maxsize = max;
            // Assigned last so that pattern, maxsize and isNew are already set; the setter
            // therefore validates the empty label and sends both messages during construction.
            SPLabel = "";
        }
        
    }

    public class ReadingSPSelectionExt : ReadingSPSelection
    {
        public ReadingSPSelectionExt(SamplePoint sp)
        {
            SP = sp;
            // isNew still has its default false here, so the setter stores the label without
            // validating or sending messages.
            SPLabel = sp.Label;
            isNew = false;
            pattern = "";
        }
    }

    

    
}
