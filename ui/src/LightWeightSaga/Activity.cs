/*
 * Base for one saga step: DoWork runs as a coroutine and sets WorkLog.
 */
using System.Collections;

namespace LightWeightSaga
{
    public abstract class Activity
    {
        public WorkLog WorkLog { get; protected set; }

        public abstract IEnumerator DoWork(WorkItem item);
    }
}
