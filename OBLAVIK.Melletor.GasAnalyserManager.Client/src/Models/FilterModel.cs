/*
 * Builds a three-level selection tree for filtering readings (top-level groups, then second-level
 * groups, then sample points) and keeps the levels' check states in step through MvvmLight's
 * default Messenger rather than direct references. A change made through a setter broadcasts ids
 * and the new value on SelectTlgFilter, SelectSlgFilter or SelectSPFilter. The other nodes compare
 * those ids with their own and update themselves, clearing their isLocalUpdate flag meanwhile so
 * the update is not broadcast again. Second-level groups hold a placeholder entry and request
 * their sample points while not loaded, then push their selection down once the points arrive.
 * ReadingsFilters owns the top nodes, builds the tree from group models and turns check states
 * into sample point ids.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    /// <summary>
    /// Root node of one top-level group; its check state has two values and is recomputed whenever
    /// a group or sample point under the same Id reports a change.
    /// </summary>
    public class TopLevelFilter : BasicFilter
    {
        /// <summary>
        /// True except while a message handler is setting IsSelected; when false the setter skips
        /// its SelectTlgFilter broadcast, so a state pulled up from children is not pushed back
        /// down to them.
        /// </summary>
        private bool isLocalUpdate;
        private bool isSelected;

        public int Id { get; private set; }
        public ObservableCollection<SecondLevelFilter> SLFList { get; set; }
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                Set(() => IsSelected, ref isSelected, value);

                if (isLocalUpdate)
                {
                    // Groups and sample points compare Id with their TlgId and copy value, so
                    // checking a top node checks everything under it.
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send((Id, value), Helpers.MessengerTokens.SelectTlgFilter);
                }

                //be sure to refresh the readings.
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send("", Helpers.MessengerTokens.SelectReadingFilter);
            }
        }

        private bool isExpanded;
        public virtual bool IsExpanded
        {
            get
            {
                return isExpanded;
            }

            set
            {
                Set(() => IsExpanded, ref isExpanded, value);
            }
        }

        public TopLevelFilter(string TopLabel, int id)
        {
            Id = id;
            Label = TopLabel;
            SLFList = new ObservableCollection<SecondLevelFilter>();
            isSelected = false;
            isLocalUpdate = true;
            // Every filter instance receives every message of a token, so each handler compares
            // ids itself before acting.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<SecondLevelGroupModel>(this, Helpers.MessengerTokens.DeleteSecondLevelFilter, i => OnDeleteSecondlevelFilter(i));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(int, int, bool)>(this, Helpers.MessengerTokens.SelectSlgFilter, i => OnSelectSlgFilter(i));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(int, int, bool)>(this, Helpers.MessengerTokens.SelectSPFilter, i => OnSelectSPFilter(i));
        }

        private void OnSelectSlgFilter((int, int, bool) i)
        {
            isLocalUpdate = false;
            if (Id == i.Item1)
            {
                // Checked only when every child group is fully checked; an unchecked or partial
                // (null) group leaves it unchecked, and an empty SLFList makes All return true.
                IsSelected = SLFList.All(t => t.IsSelected == true);
            }
            isLocalUpdate = true;
        }

        private void OnSelectSPFilter((int, int, bool) i)
        {
            isLocalUpdate = false;
            if (Id == i.Item1)
            {
                // For the group named in Item2 the state is read from its sample points rather
                // than its IsSelected, so the result does not depend on whether that group's own
                // SelectSPFilter handler has run yet. Example: group 3 checked and group 4 with
                // one point unchecked gives false.
                IsSelected = SLFList.All(t => t.Id == i.Item2 ? !t.SPFList.Any(p => !p.IsSelected) : t.IsSelected == true);
            }
            isLocalUpdate = true;
        }

        /// <summary>
        /// Acts only when the deleted group's ParentId is this node; an Id not in SLFList is
        /// ignored.
        /// </summary>
        private void OnDeleteSecondlevelFilter(SecondLevelGroupModel i)
        {
            if (Id == i.ParentId)
            {
                var tagd = (from t in SLFList where t.Id == i.Id select t).FirstOrDefault();
                if (tagd != null)
                {
                    SLFList.Remove(tagd);
                }
            }
        }

        /// <summary>
        /// Concatenates the ids of every child group in list order, whatever their check state.
        /// </summary>
        public override List<int> GetSPids()
        {
            List<int> spids = new List<int>();
            foreach (var i in SLFList)
            {
                spids.AddRange(i.GetSPids());
            }
            return spids;
        }
    }

    /// <summary>
    /// Middle node whose IsSelected has three states, null meaning some but not all of its sample
    /// points are checked.
    /// </summary>
    public class SecondLevelFilter : BasicFilter
    {
        private bool isLocalUpdate;
        public ObservableCollection<SamplePointFilter> SPFList { get; set; }
        public int TlgId { get; set; }
        public int Id { get; private set; }
        private bool? isSelected;
        public bool? IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                Set(() => IsSelected, ref isSelected, value);

                if (isLocalUpdate)
                {
                    // While points are not loaded nothing is propagated; a refresh is requested
                    // instead, and OnLoadSPForGroupComplete sends SelectSlgFilter once the points
                    // exist.
                    if (!SPLoaded)
                    {
                        GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new Helpers.SecondLevelGroupRefreshRequestMessage(Id, reloadTlg: false, highlightFirstNode: false));
                    }
                    else
                    {
                        // A null (partial) value is not broadcast, since sample points and the top
                        // node only take true or false from this message.
                        if (value.HasValue)
                        {
                            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send((TlgId, Id, value.Value), Helpers.MessengerTokens.SelectSlgFilter);
                        }
                    }
                }

                //be sure to refresh the readings.
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send("", Helpers.MessengerTokens.SelectReadingFilter);
            }
        }

        private bool isExpanded;
        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }

            set
            {
                Set(() => IsExpanded, ref isExpanded, value);
                // Any set, expanding or collapsing, requests the points again for as long as
                // SPLoaded is false.
                if (!SPLoaded)
                {
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new Helpers.SecondLevelGroupRefreshRequestMessage(Id, reloadTlg: false, highlightFirstNode: false));
                }
            }
        }

        public bool SPLoaded { get; set; }

        public SecondLevelFilter(string name, int id, int tlgid)
        {
            Id = id;
            TlgId = tlgid;
            SPFList = new ObservableCollection<SamplePointFilter>();
            // Placeholder with Actual false and no message registrations; OnLoadSPForGroupComplete
            // clears it with the rest of the list.
            SPFList.Add(new Models.SamplePointFilter());
            Label = name;
            isSelected = false;
            isLocalUpdate = true;
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(Data.SamplePointCollection, int)>(this, Helpers.MessengerTokens.LoadSPForGroupComplete, i => OnLoadSPForGroupComplete(i));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<Data.SamplePoint>(this, Helpers.MessengerTokens.AddSPForReading, i => OnAddSPForReading(i));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(int, List<Data.SamplePoint>)>(this, Helpers.MessengerTokens.DeleteSPFilter, i => OnDeleteSPFilters(i));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(int, int, bool)>(this, Helpers.MessengerTokens.SelectSPFilter, i => OnSelectSPFilters(i));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(int, bool)>(this, Helpers.MessengerTokens.SelectTlgFilter, i => OnSelectTlgFilters(i));
        }

        private void OnSelectSPFilters((int, int, bool) i)
        {
            isLocalUpdate = false;
            if (Id == i.Item2)
            {
                // The direction of the change decides the state: after a point is checked the
                // group is true only if no point remains unchecked, otherwise null; after one is
                // unchecked it is false only if none remains checked. Example: A checked, B
                // unchecked, then B checked gives true.
                if (i.Item3)
                {
                    if ((from t in SPFList where !t.IsSelected select t).Any())
                    {
                        IsSelected = null;
                    }
                    else
                    {
                        IsSelected = true;
                    }
                }
                else
                {
                    if ((from t in SPFList where t.IsSelected select t).Any())
                    {
                        IsSelected = null;
                    }
                    else
                    {
                        IsSelected = false;
                    }
                }
            }
            isLocalUpdate = true;
        }

        private void OnSelectTlgFilters((int, bool) i)
        {
            isLocalUpdate = false;
            if (TlgId == i.Item1)
            {
                // Set with isLocalUpdate false, so no SelectSlgFilter is sent; sample points get
                // the same SelectTlgFilter message directly, and for an unloaded group the load
                // handler later pushes this value down.
                IsSelected = i.Item2;
                if (!SPLoaded)
                {
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new Helpers.SecondLevelGroupRefreshRequestMessage(Id, reloadTlg: false, highlightFirstNode: false));
                }
            }
            isLocalUpdate = true;
        }

        private void OnDeleteSPFilters((int, List<Data.SamplePoint>) i)
        {
            if (Id == i.Item1)
            {
                // Each deleted point is matched by Id; ids not present are skipped.
                foreach (var j in i.Item2)
                {
                    var spd = (from t in SPFList where t.Id == j.Id select t).FirstOrDefault();
                    if (spd != null)
                    {
                        SPFList.Remove(spd);
                    }
                }
            }
        }

        private void OnLoadSPForGroupComplete((Data.SamplePointCollection, int) i)
        {
            if (i.Item2 == Id)
            {
                // Replaces the whole list including the placeholder; a null collection still marks
                // the group loaded, leaving it empty.
                SPFList.Clear();
                SPLoaded = true;

                if (i.Item1 != null)
                {
                    foreach (Data.SamplePoint sp in i.Item1)
                    {
                        SPFList.Add(new SamplePointFilter(sp.Label, sp.Id, Id, TlgId));
                    }
                }

                // Pushes the group's current state to the new points and to the top node; a
                // partial (null) state is not sent.
                if (IsSelected != null)
                {
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send((TlgId, Id, IsSelected.Value), Helpers.MessengerTokens.SelectSlgFilter);
                }
            }
        }

        private void OnAddSPForReading(Data.SamplePoint i)
        {
            //refresh the list because I added a new sp
            if (i.ParentSecondLevelGroupId == Id)
            {
                // The new entry starts unchecked and the group's IsSelected is not recomputed.
                SPFList.Add(new SamplePointFilter(i.Label, i.Id, Id, TlgId));
            }
        }

        public override List<int> GetSPids()
        {
            List<int> spids = new List<int>();
            foreach (var i in SPFList)
            {
                spids.Add(i.Id);
            }
            return spids;
        }
    }

    /// <summary>
    /// Leaf for one sample point; its own changes go out on SelectSPFilter with the parent ids so
    /// its group and top node can recompute.
    /// </summary>
    public class SamplePointFilter : BasicFilter
    {
        public bool Actual { get; set; }
        public int TlgId { get; set; }
        public int SlgId { get; set; }
        public int Id { get; set; }
        private bool isLocalUpdate;
        private bool isSelected;
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                Set(() => IsSelected, ref isSelected, value);

                if (isLocalUpdate)
                {
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send((TlgId, SlgId, value), Helpers.MessengerTokens.SelectSPFilter);
                }
            }
        }

        public SamplePointFilter(string name, int id, int slgid, int tlgid)
        {
            Actual = true;
            Label = name;
            Id = id;
            SlgId = slgid;
            TlgId = tlgid;
            isSelected = false;
            isLocalUpdate = true;
            // Follows both its group's and its top node's selections, matched by the ids given
            // here.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(int, int, bool)>(this, Helpers.MessengerTokens.SelectSlgFilter, i => OnSelectSlgFilters(i));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(int, bool)>(this, Helpers.MessengerTokens.SelectTlgFilter, i => OnSelectTlgFilters(i));
        }

        /// <summary>
        /// Placeholder: ids stay 0, there are no registrations and isLocalUpdate stays false, so it
        /// neither reacts to nor sends selection messages.
        /// </summary>
        public SamplePointFilter()
        {
            Actual = false;
        }

        private void OnSelectSlgFilters((int, int, bool) i)
        {
            isLocalUpdate = false;
            if (SlgId == i.Item2)
            {
                IsSelected = i.Item3;
            }
            isLocalUpdate = true;
        }

        private void OnSelectTlgFilters((int, bool) i)
        {
            isLocalUpdate = false;
            if (TlgId == i.Item1)
            {
                IsSelected = i.Item2;
            }
            isLocalUpdate = true;
        }
    }

    public class ReadingsFilters : ObservableCollection<TopLevelFilter>
    {
        public int NOIDFilter { get; set; }

        /// <summary>
        /// Overloads Add with a group list; the Add(fl) inside resolves to the collection's own Add
        /// of one node. The tree is rebuilt from scratch after Clear.
        /// </summary>
        public void Add(TopLevelGroupModelList topLevels)
        {
            Clear();
            NOIDFilter = topLevels.Config.NoIDSP.ParentTopLevelGroupId;
            foreach (TopLevelGroupModel i in topLevels)
            {
                var fl = new TopLevelFilter(i.Name, i.Id);
                Add(fl);
                foreach (var j in i.Groups)
                {
                    var sfl = new SecondLevelFilter(j.Name, j.Id, i.Id);
                    fl.SLFList.Add(sfl);
                    foreach (var j2 in j.SamplePoints)
                    {
                        // Points are appended after the placeholder added by the SecondLevelFilter
                        // constructor, and SPLoaded stays false, so selecting or expanding the
                        // group still requests a load that replaces this list.
                        sfl.SPFList.Add(new SamplePointFilter(j2.Label, j2.GetSamplePoint().Id, j.Id, i.Id));
                    }
                }
            }
        }

        public void RemoveTopLevelFilter(TopLevelGroupModel tlg)
        {
            var t = (from i in this where i.Id == tlg.Id select i).FirstOrDefault();
            if (t != null)
            {
                Remove(t);
            }
        }

        /// <summary>
        /// Takes the widest fully checked level: a checked top node gives all its ids, otherwise a
        /// group that is true gives its ids, otherwise a loaded group gives only its checked
        /// points; unloaded groups that are partial or unchecked add nothing. Example: group A true
        /// with 5,6 and loaded group B with only 7 of 7,8 checked give [5,6,7].
        /// </summary>
        public List<int> GetSelectedItems()
        {
            List<int> ctp = new List<int>();
            foreach (var i in this)
            {
                if (i.IsSelected)
                {
                    ctp.AddRange(i.GetSPids());
                }
                else
                {
                    foreach (var j in i.SLFList)
                    {
                        if (j.IsSelected == true)
                        {
                            ctp.AddRange(j.GetSPids());
                        }
                        else if (j.SPLoaded == true)
                        {
                            var q = from t in j.SPFList where t.IsSelected select t;
                            foreach (var k in q)
                            {
                                if (k.IsSelected)
                                {
                                    ctp.Add(k.Id);
                                }
                            }
                        }
                    }
                }
            }
            return ctp;
        }
    }
}
