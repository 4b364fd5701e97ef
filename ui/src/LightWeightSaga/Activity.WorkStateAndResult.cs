using System.Collections;
using System.Collections.Generic;

namespace LightWeightSaga
{
    public enum WorkState
    {
        /// <summary>
        /// This work is in queue and not started.
        /// </summary>
        Pending,

        /// <summary>
        /// This work is started but not finished.
        /// </summary>
        Started,

        /// <summary>
        /// This has been skipped.
        /// </summary>
        Skipped,

        /// <summary>
        /// This work is finished.
        /// </summary>
        Finished,

        /// <summary>
        /// This activity has an error and can't proceed with work.
        /// </summary>
        Faulted
    }

    /// <summary>
    /// Error is the first member, so its value is 0 and a default WorkResult reads as Error.
    /// </summary>
    public enum WorkResult
    {
        
        Error,

        /// <summary>
        /// Successfully completed the work item.
        /// </summary>
        Ok,

        /// <summary>
        /// Successfully completed the work but compensation actions taken.
        /// </summary>
        OkWithCompensation,

        /// <summary>
        /// Unsuccessfull completion but work can't continue.
        /// </summary>
        Skipped,

        Failed = Error,
    }

    /// <summary>
    /// Base for one workflow step. DoWork runs as a coroutine, and the outcome is reported through
    /// WorkLog.
    /// </summary>
    public abstract class Activity
    {
        private WorkLog workLog;

        /// <summary>
        /// Null until DoWork assigns it. An instance reused by several work items keeps only the
        /// last run's log.
        /// </summary>
        public WorkLog WorkLog { get { return workLog; } set { workLog = value; } }

        public abstract IEnumerator DoWork(WorkItem item);        
    }
}
