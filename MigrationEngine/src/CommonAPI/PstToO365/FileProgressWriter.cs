using System;

namespace CommonAPI.PstToO365
{
    /// <summary>The job's progress file (Progress.json), read by the front end.</summary>
    public class FileProgressWriter
    {
        private readonly JsonWriter<FileProgressState> m_writer;

        public FileProgressWriter(string jobId)
        {
            m_writer = new JsonWriter<FileProgressState>(PathHelper.GetProgressFilePath(jobId));
        }

        public void Update(Action<FileProgressState> update) => m_writer.Update(update);

        /// <summary>Puts every file back to Pending with no progress, before a new run.</summary>
        public void ResetFileStatuses()
        {
            Update(state =>
            {
                foreach (var file in state.Files)
                {
                    file.Status = "Pending";
                    file.ProgressPercent = 0;
                    file.MigratedItems = 0;
                }
                state.LastUpdated = DateTime.UtcNow;
            });
        }
    }
}
