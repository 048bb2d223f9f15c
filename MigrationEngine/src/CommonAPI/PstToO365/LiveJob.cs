using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CommonAPI.PstToO365
{
    /// <summary>One job in the global metadata file; members this engine does not know are kept as read.</summary>
    public class LiveJob
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public DateTime? LastRun { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; }
    }
}
