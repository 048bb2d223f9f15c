using Newtonsoft.Json;
using System.Collections.Generic;

namespace CommonAPI
{
    /// <summary>A Graph mail folder; FolderType is set by the library, not read from Graph.</summary>
    public class MailFolder
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("parentFolderId")]
        public string ParentId { get; set; }

        public string FolderType { get; set; }
    }

    /// <summary>One page of a Graph mail folder listing.</summary>
    public class GraphMailFolderResponse
    {
        public List<MailFolder> value { get; set; }

        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
