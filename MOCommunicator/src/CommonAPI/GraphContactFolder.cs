using Newtonsoft.Json;
using System.Collections.Generic;

namespace CommonAPI
{
    /// <summary>A Graph contact folder.</summary>
    public class GraphContactFolder
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public string parentFolderId { get; set; }
    }

    /// <summary>One page of a Graph contact folder listing.</summary>
    public class GraphContactFolderResponse
    {
        public List<GraphContactFolder> value { get; set; }

        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
