/*
 * Keeps the ordered rows of sample points for one pair of group ids, wrapping each SamplePoint in
 * a SamplePointViewModel built with the shared LevelConfig. New and cloned points take ids from
 * one counter that counts down. Most additions send the second-level group id under the SPLoaded
 * token. ChangeOrder moves the selected rows and then renumbers every row's Order from its
 * position.
 */
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Linq;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class SamplePointModels : ObservableCollectionWithRangeAdd<SamplePointViewModel>
    {
        /// <summary>
        /// Passed to every SamplePointModel that is created here; AddNew also reads its SPP.Profile
        /// for new points.
        /// </summary>
        LevelConfig Config { get; set; }
        /// <summary>
        /// Starts at 0 and goes down by one after each AddNew or AddClone, so the ids handed out
        /// are 0, -1, -2 and so on, and none repeats within this collection.
        /// </summary>
        int newidcounter { get; set; }
        public int TopId { get; private set; }
        public int SecId { get; private set; }
        public string LabelMask { get; private set; }

        /// <summary>
        /// Rows are matched to the selected ids through their SamplePoint Id, and handled in
        /// collection order. For Top and Down that order is reversed. Top then inserts each row at
        /// 0, so A,B stays A,B. Down moves the lowest row first: in A,B,C with A and B selected, B
        /// goes below C and then A goes below C, giving C,A,B.
        /// </summary>
        public void ChangeOrder(ChangeOrderOption option, HashSet<int> selected)
        {
            List<SamplePointViewModel> selectedval = this.Where(x => selected.Contains(x.GetSamplePoint().Id)).ToList();
            if (option == ChangeOrderOption.Top || option == ChangeOrderOption.Down) selectedval.Reverse();
         
            foreach (SamplePointViewModel spvm in selectedval)
            {
                int index = this.IndexOf(spvm);
                SamplePointViewModel tochange = this[index];
                RemoveAt(index);
                switch (option)
                {
                    case ChangeOrderOption.Top: Insert(0, tochange); break;
                    case ChangeOrderOption.Bottom: Add(tochange); break;
                    // After RemoveAt, the row at index-1 is the one that was above. Inserting
                    // there swaps the two rows, and the first row stays in place.
                    case ChangeOrderOption.Up: if (index > 0) index--; Insert(index, tochange); break;
                    case ChangeOrderOption.Down: if (index < this.Count) index++; Insert(index, tochange); break;

                }
            }
            // The rows keep their new places as their order, which marks the moved ones to save.
            for (int i = 0; i < Count; i++) this[i].Order = i;
        }
        public SamplePointModels(int top, int sec, LevelConfig config, string labelmask)
        {
            this.Config = config;
            newidcounter = 0;

            TopId = top;
            SecId = sec;
            LabelMask = labelmask;
        }
        /// <summary>
        /// Changes only the ids used by later AddNew and MoveTo calls; rows already in the
        /// collection keep their parent group ids.
        /// </summary>
        public void SetGroups(int top, int sec)
        {
            TopId = top;
            SecId = sec;
        }
        /// <summary>
        /// Unlike AddRange and AddClone, this builds the model with a null label mask, and it sends
        /// SPLoaded after the single row.
        /// </summary>
        public void Add(SamplePoint sp, bool selected = false)
        {

            SamplePointViewModel operand = new SamplePointViewModel(new SamplePointModel(sp, null, Config));
            operand.IsSelected = selected;
            Add(operand);
            Messenger.Default.Send(SecId, MessengerTokens.SPLoaded);
        }
        /// <summary>
        /// A null list adds nothing, but SPLoaded is still sent once.
        /// </summary>
        public void AddRange(List<SamplePoint> splist, bool selected = false)
        {
            List<SamplePointViewModel> toadd = new List<SamplePointViewModel>();

            if (splist != null)
            {
                foreach (SamplePoint sp in splist)
                {
                    SamplePointViewModel operand = new SamplePointViewModel(new SamplePointModel(sp, LabelMask, Config));
                    operand.IsSelected = selected;
                    toadd.Add(operand);
                }
            }
            AddRange(toadd);
        }
        /// <summary>
        /// Adds the rows one at a time and then sends a single SPLoaded for the whole batch.
        /// </summary>
        void AddRange(List<SamplePointViewModel> list)
        {
            foreach (SamplePointViewModel spvm in list)
            {
                Add(spvm);
            }
            Messenger.Default.Send(SecId, MessengerTokens.SPLoaded);
        }
        /// <summary>
        /// Gives the point this collection's group ids before adding the row. No SPLoaded message
        /// is sent.
        /// </summary>
        public void MoveTo(SamplePointViewModel spm)
        {
            SamplePoint sp = spm.GetSamplePoint();

            sp.ParentTopLevelGroupId = TopId;
            sp.ParentSecondLevelGroupId = SecId;

            Add(spm);
        }
        public void AddNew(string label = "")
        {
            SamplePoint sp = new SamplePoint(newidcounter, TopId, SecId, Config.SPP.Profile, label);
            Add(sp, false);
            newidcounter--;
        }

        /// <summary>
        /// Returns the position of the first row whose Label matches, or -1 when none does.
        /// </summary>
        internal int FindIndex(string label)
        {
           SamplePointViewModel sel = this.FirstOrDefault(x => x.Label == label);
            if (sel == null) return -1;
            return this.IndexOf(sel);
        }

        /// <summary>
        /// Overwrites the Id of the passed SamplePoint itself with the next counter value before
        /// wrapping it.
        /// </summary>
        public void AddClone(SamplePoint sp, bool selected = false)
        {            
            sp.Id = newidcounter;
            SamplePointViewModel operand = new SamplePointViewModel(new SamplePointModel(sp, LabelMask, Config));
            operand.IsSelected = selected;
            Add(operand);
            newidcounter--;
            Messenger.Default.Send(SecId, MessengerTokens.SPLoaded);
        }     
    }
}
