using System;
using System.IO;
using System.Linq;

namespace CommonAPI
{
    /// <summary>
    /// Where the engine's state files live: Data/ beside the program, one folder per job
    /// (Data/Jobs/&lt;jobId&gt;/); folders are created when a path is asked for.
    /// </summary>
    public static class PathHelper
    {
        public static string DataRoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

        /// <summary>Data/Jobs/&lt;jobId&gt;; a null or blank job id uses "_nojob".</summary>
        public static string GetJobFolder(string jobId) => Ensure(Path.Combine(DataRoot, "Jobs", SafeName(jobId, "_nojob")));

        public static string GetExecutionStateFilePath(string jobId) => Path.Combine(GetJobFolder(jobId), "ExecutionState.json");
        public static string GetProgressFilePath(string jobId) => Path.Combine(GetJobFolder(jobId), "Progress.json");
        public static string GetSessionXmlPath(string jobId) => Path.Combine(GetJobFolder(jobId), "Sessions.xml");

        public static string GetSessionMappingFilePath(string jobId, string sessionId) =>
            Path.Combine(Ensure(Path.Combine(GetJobFolder(jobId), "Sessions")), SafeName(sessionId, "_nosession") + ".json");

        public static string GetLogFilePath(string jobId, string name) =>
            Path.Combine(Ensure(Path.Combine(GetJobFolder(jobId), "Logs")), SafeName(name, "log") + ".log");

        public static string GetJobMetadataFilePath() => Path.Combine(Ensure(DataRoot), "JobMetadata.json");
        public static string GetTrialKeyFilePath() => Path.Combine(Ensure(DataRoot), "TrialKey.dat");

        private static string Ensure(string folder)
        {
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Replaces characters a file name cannot hold, so an id never leaves its folder.</summary>
        private static string SafeName(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            var invalid = Path.GetInvalidFileNameChars();
            var safe = new string(value.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            return safe == "." || safe == ".." ? fallback : safe;
        }
    }
}
