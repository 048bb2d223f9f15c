using System;
using System.Collections.Generic;

namespace CommonAPI.PstToO365
{
    /// <summary>The job's progress file: one entry per source file.</summary>
    public class FileProgressState
    {
        public List<FileProgressEntry> Files { get; set; } = new List<FileProgressEntry>();
        public DateTime LastUpdated { get; set; }
    }
}
