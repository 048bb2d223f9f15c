/*
 * Writes one job's log lines to a file chosen by job and name, each stamped with local time and
 * optionally with the calling method and line.
 */
using System;
using System.IO;

namespace CommonAPI
{
    /// <summary>
    /// Appends timestamped lines to Data/Jobs/&lt;jobId&gt;/Logs/&lt;name&gt;.log. Thread-safe and never
    /// throws: a line that cannot be written is dropped.
    /// </summary>
    public class LogGenerator
    {
        /// <summary>
        /// Static, so every logger instance in the process, for any job, takes turns on the file
        /// system.
        /// </summary>
        private static readonly object s_lock = new object();
        private readonly string m_name;
        private readonly string m_jobId;

        public LogGenerator(string name, string jobId)
        {
            m_name = name;
            m_jobId = jobId;
        }

        public void WriteLog(string msg) => Append(null, msg);

        public void WriteLog(string msg, string method) => Append("[" + method + "] ", msg);

        public void WriteLog(string msg, int line, string method) => Append("[" + method + ":" + line + "] ", msg);

        private void Append(string origin, string msg)
        {
            try
            {
                // The line is built before the lock is taken, so only the file write is
                // serialised.
                string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + origin + msg + Environment.NewLine;
                lock (s_lock)
                {
                    // The path is looked up on each write, and GetLogFilePath recreates the Logs
                    // folder if it has been removed.
                    File.AppendAllText(PathHelper.GetLogFilePath(m_jobId, m_name), text);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
