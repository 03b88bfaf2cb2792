/*
 * Builds one ChannelFilter per channel, labelled "Description (Name)" and kept in the order of the
 * channel collection.
 */
using System.Collections.ObjectModel;
using System.Linq;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class ChannelFilterCollection : ObservableCollection<ChannelFilter>
    {
        public ChannelFilterCollection(ChannelCollection channels, string order = "")
        {
            // With no order string every channel is selected. Otherwise the string is a
            // comma-separated list of channel ids and only those channels are selected; for
            // example, "3,7" selects channels 3 and 7 and leaves the rest unselected.
            if (string.IsNullOrWhiteSpace(order))
            {   // create new fully enabled filter list.
                foreach (var c in channels)
                {
                    Add(new ChannelFilter
                    {
                        Id = c.Id,
                        Name = c.Description + " (" + c.Name + ")",
                        Selected = true,
                    });
                }
            }
            else
            {   // create new filter list based on existing ordering and selected filters.
                // int.Parse throws on any entry that is not an integer, such as the empty entry in
                // "3,,7".
                var selected = order.Split(',')
                    .Select(int.Parse)
                    .ToList();

                foreach (var c in channels)
                {
                    Add(new ChannelFilter
                    {
                        Id = c.Id,
                        Name = c.Description + " (" + c.Name + ")",
                        Selected = selected.Contains(c.Id)
                    });
                }
            }
        }
    }
}
