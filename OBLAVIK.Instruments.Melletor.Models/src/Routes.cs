/*
 * Names a route and holds its items; besides the key Id, it stores a separate RouteId and a
 * HideItemsWhenStored flag.
 */
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class Routes
    {
        public Routes()
        {
            RouteItems = new HashSet<RouteItems>();
        }

        public long Id { get; set; }
        public long RouteId { get; set; }
        public string Name { get; set; }
        public long HideItemsWhenStored { get; set; }

        public virtual ICollection<RouteItems> RouteItems { get; set; }
    }
}
