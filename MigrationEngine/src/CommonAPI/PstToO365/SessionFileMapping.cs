using System.Collections.Generic;

namespace CommonAPI.PstToO365
{
    /// <summary>One session's mapping file: the outcome of each source file in that run.</summary>
    public class SessionFileMapping
    {
        public string SessionId { get; set; }
        public List<SessionFileMappingEntry> Mappings { get; set; } = new List<SessionFileMappingEntry>();
    }
}
