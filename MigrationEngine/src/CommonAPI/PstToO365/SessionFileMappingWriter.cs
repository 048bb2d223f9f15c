using System;
using System.Collections.Generic;

namespace CommonAPI.PstToO365
{
    /// <summary>The session's mapping file (Sessions/&lt;sessionId&gt;.json): each source file's outcome in this run.</summary>
    public class SessionFileMappingWriter
    {
        private readonly JsonWriter<SessionFileMapping> m_writer;
        private readonly string m_sessionId;

        public SessionFileMappingWriter(string jobId, string sessionId)
        {
            m_sessionId = sessionId;
            m_writer = new JsonWriter<SessionFileMapping>(PathHelper.GetSessionMappingFilePath(jobId, sessionId));
        }

        /// <summary>One Pending entry per mapping, keyed by the source file path.</summary>
        public void Seed(List<UserMapping> mappings)
        {
            m_writer.Update(state =>
            {
                state.SessionId = m_sessionId;
                foreach (var mapping in mappings)
                {
                    string source = mapping?.SourceUser?.UserId;
                    if (source == null) continue;
                    state.Mappings.RemoveAll(e => e.SourcePath == source);
                    state.Mappings.Add(new SessionFileMappingEntry
                    {
                        SourcePath = source,
                        DestinationUser = mapping.DestinationUser?.UserId,
                        status = StatusEnum.Pending
                    });
                }
            });
        }

        /// <summary>Applies the change to the entry of that source path; an unknown path is ignored.</summary>
        public void UpdateMapping(string sourcePath, Action<SessionFileMappingEntry> update)
        {
            m_writer.Update(state =>
            {
                var entry = state.Mappings.Find(e => e.SourcePath == sourcePath);
                if (entry != null) update(entry);
            });
        }
    }
}
