/*
 * Tracks an asynchronous job: progress and info text are read from a ralveto.ProgressAsync, and
 * Result stays ProcessUnknown with IsCompleted false until Finish stores the outcome.
 */
using amazon.lib;
using System;

namespace threading
{
    public sealed class ralvetoAsyncProcess : IAsyncProcess
    {
        public ralvetoAsyncProcess()
        {
            Result = new ResultInfo(amazon.lib.Result.ProcessUnknown);
            IsCompleted = false;
            Process = new ralveto.ProgressAsync();
        }

        public float Progress
        {
            // Read straight from Process on each call; nothing is cached here.
            get { return Process.Get(); }
        }

        public string Information
        {
            get
            {
                string infoVal;
                Process.Get(out infoVal);
                return infoVal;
            }
        }
        public ralveto.ProgressAsyncInterface Process
        {
            get;
            private set;
        }


        public amazon.lib.ResultInfo Result
        {
            get;
            private set;
        }

        public object ResultObject
        {
            // Always null; the outcome is only in Result.
            get { return null; }
        }

        public bool IsCompleted
        {
            get;
            private set;
        }

        public void Finish(amazon.lib.ResultInfo result)
        {
            // Result is set before IsCompleted, so a completed process already holds its outcome.
            Result = result;
            IsCompleted = true;
        }

        public void Dispose()
        {
        }
    }
}
