using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LightWeightSaga
{
    /// <summary>
    /// A list of work items run one after another (each activity's DoWork as a coroutine of the
    /// host). A failed item stops the slip: the items after it are logged as skipped. The logs of
    /// all items go to the finish handler.
    /// </summary>
    public class RoutingSlip
    {
        private readonly WorkItem[] workItems;

        public RoutingSlip(WorkItem[] workItems)
        {
            this.workItems = workItems ?? new WorkItem[0];
            foreach (var item in this.workItems)
                item.RoutingSlip = this;
        }

        public bool IsCompleted { get; private set; }

        public IEnumerator Process(MonoBehaviour host, Action<IEnumerable<WorkLog>> onFinished)
        {
            var logs = new List<WorkLog>();
            bool failed = false;
            foreach (var item in workItems)
            {
                if (failed)
                {
                    logs.Add(new WorkLog(item.Activity, WorkResult.Skipped));
                    continue;
                }
                item.Activity.WorkLog = null;
                yield return host.StartCoroutine(item.Activity.DoWork(item));
                var log = item.Activity.WorkLog ?? new WorkLog(item.Activity, WorkResult.Error);
                logs.Add(log);
                failed = log.Result == WorkResult.Error;
            }
            IsCompleted = true;
            if (onFinished != null)
                onFinished(logs);
        }
    }
}
