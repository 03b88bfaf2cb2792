/*
 * Labelled, selectable reading filters: BasicFilter holds a label and a selection flag, and
 * AllFilter acts as a master switch. While local updates are enabled, AllFilter copies its
 * selection onto each top-level filter in its Filters collection, and that flag is set by a bool
 * message on the AllFilterLocalUpdate token.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class BasicFilter: ModelBase
    {
        private string label;
        public string Label
        {
            get { return label; }
            set
            {
                Set(() => Label, ref label, value);
            }
        }

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                Set(() => IsSelected, ref isSelected, value);
            }
        }

        /// <summary>
        /// Base filters contribute no ids, and derived filters may override this to supply theirs.
        /// </summary>
        public virtual List<int> GetSPids()
        {
            return new List<int>();
        }
        public override string ToString()
        {
            return Label;
        }
    }

    public class AllFilter : BasicFilter
    {
        public ReadingsFilters Filters { get; set; }

        private bool isLocalUpdate;

        private bool isSelected;
        /// <summary>
        /// This hides the base property with its own field, so code holding the object as a
        /// BasicFilter uses the base flag and skips the propagation below.
        /// </summary>
        public new bool IsSelected
        {
            get { return isSelected; }
            set
            {
                Set(() => IsSelected, ref isSelected, value);
                // When the flag is false, only this filter's own state changes and the child
                // selections are left as they are.
                if (isLocalUpdate)
                {
                    foreach (TopLevelFilter f in Filters)
                    {
                        f.IsSelected = value;
                    }
                }
            }
        }

        public AllFilter()
        {
            Label = "All";

            Filters = new ReadingsFilters();
            // This runs before isLocalUpdate becomes true, so the initial assignment does not
            // propagate.
            IsSelected = false;
            isLocalUpdate = true;
            Messenger.Default.Register<bool>(this, MessengerTokens.AllFilterLocalUpdate, OnLocalUpdate);
        }

        public void OnLocalUpdate(bool isUpdate)
        {
            isLocalUpdate = isUpdate;
        }

        public void Add(TopLevelGroupModelList list)
        {
            Filters.Add(list);
        }
    }
}
