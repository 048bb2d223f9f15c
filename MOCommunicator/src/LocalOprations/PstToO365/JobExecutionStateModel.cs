using System;

namespace LocalOprations.PstToO365
{
    /// <summary>Content of a job's execution state file, shared with the front end.</summary>
    public class JobExecutionStateModel
    {
        public JobExecutionStateEnum Status { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public enum JobExecutionStateEnum
    {
        Unknown,
        Running,
        Paused,
        Stopped,
        Completed
    }
}
