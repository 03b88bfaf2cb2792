/*
 * Sorts an ObservableCollection in place with Move calls, so observers see single moves rather
 * than the collection being replaced.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Reorders the collection in place by a key, ascending or descending.
        /// </summary>
        public static void Sort<T, TKey>(this ObservableCollection<T> collection, Func<T, TKey> key, bool ascending)
        {
            var sorted = (ascending ? collection.OrderBy(key) : collection.OrderByDescending(key)).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                // Items before i are already placed, so from is never below i: [c,a,b] sorted
                // ascending moves a from 1 to 0, then b from 2 to 1, and leaves c.
                int from = collection.IndexOf(sorted[i]);
                if (from != i) collection.Move(from, i);
            }
        }
    }
}
