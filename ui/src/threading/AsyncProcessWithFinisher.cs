/*
 * Wraps an IAsyncProcess so that a callback runs when it is disposed after completing, while all
 * status properties read straight through to the wrapped process.
 */
namespace threading {
    using System;
    using amazon.lib;
    using UnityEngine;

    public sealed class AsyncProcessWithFinisher : IAsyncProcess {
        private readonly IAsyncProcess process;
        private readonly Action<IAsyncProcess> finisher;

        public AsyncProcessWithFinisher(IAsyncProcess process, Action<IAsyncProcess> finisher) {
            this.process = process;
            this.finisher = finisher;
        }

        public float Progress { get { return process.Progress; } }
        public string Information { get { return process.Information; } }
        public ResultInfo Result { get { return process.Result; } }

        public bool IsCompleted { get { return process.IsCompleted; } }
        public object ResultObject { get { return process.ResultObject; } }

        public void Dispose() {
            // The finisher sees the process before its Dispose and is skipped for a process that
            // has not completed, while Dispose is passed on either way.
            if (process.IsCompleted && finisher != null) finisher(process);
            process.Dispose();
        }
        
        public override string ToString() {
            var toStr = base.ToString();
            toStr = $"{toStr} ({process})";
            return toStr;
        }
    }
}
