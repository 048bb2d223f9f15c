using Newtonsoft.Json;

namespace LocalOprations
{
    /// <summary>
    /// A Graph fileAttachment of a GraphMessage. It sits in this namespace, not in CommonAPI,
    /// because TaskOperations imports both CommonAPI and the EWS namespace and names EWS's
    /// Attachment unqualified.
    /// </summary>
    public class Attachment
    {
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; } = "#microsoft.graph.fileAttachment";
        public string name { get; set; }
        /// <summary>Base64 of the attachment's bytes.</summary>
        public string contentBytes { get; set; }
    }
}
