using CommonAPI;
using System;
using System.Threading;

namespace LocalOprations.PstToO365
{
    /// <summary>
    /// Follows the job's execution state file, which the front end writes to pause or stop a
    /// job. A missing or unreadable file leaves the last known state (initially not stopped).
    /// </summary>
    public class ExecutionController
    {
        private readonly LogGenerator m_logger;
        private readonly string m_jobId;
        private volatile bool m_stopped;
        private JobExecutionStateEnum m_lastState = JobExecutionStateEnum.Unknown;

        public ExecutionController(LogGenerator logger, string jobId)
        {
            m_logger = logger;
            m_jobId = jobId;
        }

        /// <summary>Reads the state file; a Stopped state makes ShouldStop true from then on.</summary>
        public JobExecutionStateEnum CheckExecutionState()
        {
            try
            {
                var state = new JsonWriter<JobExecutionStateModel>(PathHelper.GetExecutionStateFilePath(m_jobId)).Read();
                m_lastState = state.Status;
            }
            catch (Exception ex)
            {
                m_logger?.WriteLog("[WARN] Execution state not readable: " + ex.Message, "CheckExecutionState");
            }
            if (m_lastState == JobExecutionStateEnum.Stopped && !m_stopped)
            {
                m_stopped = true;
                m_logger?.WriteLog("[INFO] Stop requested for job " + m_jobId, "CheckExecutionState");
            }
            return m_lastState;
        }

        public bool ShouldStop() => m_stopped;

        /// <summary>Blocks while the state reads Paused, re-reading it each second.</summary>
        public void WaitIfPaused()
        {
            if (m_stopped || CheckExecutionState() != JobExecutionStateEnum.Paused) return;
            m_logger?.WriteLog("[INFO] Job paused, waiting.", "WaitIfPaused");
            do
            {
                Thread.Sleep(1000);
            }
            while (CheckExecutionState() == JobExecutionStateEnum.Paused && !m_stopped);
            m_logger?.WriteLog("[INFO] Job resumed or stopped. State=" + m_lastState, "WaitIfPaused");
        }
    }
}
