using System;

namespace CommonAPI.PstToO365
{
    /// <summary>The global job metadata file (Data/JobMetadata.json) shared with the front end.</summary>
    public class JobStatusMetaWriter
    {
        private readonly JsonWriter<MigrationState> m_writer = new JsonWriter<MigrationState>(PathHelper.GetJobMetadataFilePath());

        public void Update(Action<MigrationState> update) => m_writer.Update(update);
    }
}
