/*
 * Holds the apps array from JSON and looks up entries by id.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVIK.Software.Update.Data
{
    public class ApplicationsList
    {
        [JsonProperty("apps")]
        public List<ApplicationStatus> Apps { get; set; }

        public ApplicationsList()
        {
            Apps = new List<ApplicationStatus>();
        }

        public ApplicationStatus GetApp(string id)
        {
            // Returns the first match; throws InvalidOperationException if none matches, as on an
            // empty list.
            return Apps.First(app => app.Id == id);
        }
    }
}
