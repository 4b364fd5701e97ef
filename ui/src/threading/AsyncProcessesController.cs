/*
 * Keeps a FIFO queue of async processes whose head is the current one. Assigning CurrentProcess
 * removes the head and appends the new value. Update, when called, assigns null once the head
 * completes, so the next queued process becomes current.
 */
namespace threading {
    using System;
    using System.Collections;
    using amazon.lib;
    using System.Collections.Generic;
    using System.Text;
    using aux;
    using UnityEngine;

    public sealed class AsyncProcessesController {
        public event Action OnCurrentProcessWasChanged;

        private readonly Queue<IAsyncProcess> processes = new Queue<IAsyncProcess>();
	    
        public IAsyncProcess CurrentProcess {
            get { return processes.Count == 0 ? null : processes.Peek(); }
            set {
                // A process already in the queue is ignored. Null is never enqueued, so assigning
                // null always removes the head.
                if (processes.Contains(value))
                    return;
                // Example: with [A, B] queued and C assigned, A leaves the queue and is disposed
                // only if completed, B becomes current, and the queue becomes [B, C].
                var prevProcess = processes.Count == 0 ? null : processes.Dequeue();
                if (prevProcess != null) {
                    if (prevProcess.IsCompleted) {
                        var comment = $"____________________ process was finished\n{prevProcess} => result: '{prevProcess.Result}', info: '{prevProcess.Information}', object: '{prevProcess.ResultObject}'";
                        if (prevProcess.Result.IsOk)
                            Debug.Log(comment);
                        else
                            Debug.LogError(comment);
                        prevProcess.Dispose();
                    }
                    else {
                        // A head that is still running is removed from the queue without Dispose.
                        Debug.LogWarningFormat("-------------- process is running and is goning to be replaced: {0} => {1}", prevProcess, value);
                    }
                }
                prevProcess = CurrentProcess;
                if (prevProcess != null)
                    Debug.LogFormat("+++++++++++++++ process was activated\n{0}", prevProcess);
                
                var newProcess = value;
                if (newProcess != null) {
                    processes.Enqueue(newProcess);
                    Debug.LogFormat("+++++++++++++++ process was enqueue, number in queue: {0}:\n{1}", processes.Count, newProcess);
                }
                if (OnCurrentProcessWasChanged != null)
                    OnCurrentProcessWasChanged();
            }
        }

        /// <summary>
        /// Queued processes are dropped without Dispose and without raising
        /// OnCurrentProcessWasChanged.
        /// </summary>
        public void Reset() {
            if (processes.Count == 0)
                return;
            stringBuffer.Clear().Append("____________ termunated processed:");
            foreach (var p in processes)
                stringBuffer.AppendFormat(" - {0}", p);
            Debug.LogFormat(stringBuffer.ToString());
            processes.Clear();
        }

        public void Update() {
            if (CurrentProcess == null || !CurrentProcess.IsCompleted)
                return;
            CurrentProcess = null;
        }

        /// <summary>
        /// Static, so every controller shares this one buffer.
        /// </summary>
        private static readonly StringBuilder stringBuffer = new StringBuilder();
    }
}
