/*
 * An observable collection that can add many items with a single change notification.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Collections.Specialized;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class ObservableCollectionWithRangeAdd<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> collection)
        {
            // Items go straight into the inner list, so no per-item events fire. One Reset
            // follows, even for an empty sequence.
            foreach (var i in collection) Items.Add(i);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

}
