using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace CommonAPI.PstToO365
{
    /// <summary>The global job metadata file shared with the front end; members this engine does not know are kept as read.</summary>
    public class MigrationState
    {
        public List<LiveJob> LiveJobs { get; set; } = new List<LiveJob>();

        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; }
    }
}
