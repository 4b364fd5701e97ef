/*
 * Runs the statistics upload on a background thread through a delegate's BeginInvoke and exposes
 * it as an IAsyncProcess that can be polled. BeginInvoke starts the send and wraps the raw
 * IAsyncResult; EndInvoke unwraps it back to the delegate to fetch the Result, so BeginInvoke must
 * be called first.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using amazon.lib;
using aux;
using UnityEngine;
using ThreadPriority = System.Threading.ThreadPriority;
using Thread = System.Threading.Thread;
using Timer = System.Threading.Timer;
using Debug = UnityEngine.Debug;

namespace threading
{
    public class AsyncSendStatisticAction : IAsyncAction<Result>
    {
        private string data;
        private const string sendKey = "Evvirel_viewer";

        /// <summary>
        /// SendStatistic checks for empty data before constructing this, so it does not hit this
        /// throw.
        /// </summary>
        public AsyncSendStatisticAction(string _data)
        {
            data = _data;
            if (string.IsNullOrEmpty(data))
                throw new ArgumentNullException();
        }

        IAsyncProcess AsyncResult { get; set; }

        public IAsyncProcess BeginInvoke()
        {
            var action = new Func<Result>(() =>
            {
                try
                {
                    var result = amazon.lib.RevisionControl.SendStats(sendKey, data);
                    return result.res;
                }
                catch (Exception ex)
                {
                    // The exception is logged through UnityDispatcher and mapped to
                    // Result.Exception, so EndInvoke returns a result instead of rethrowing.
                    UnityDispatcher.BeginInvoke(() => Debug.LogException(ex));
                    return Result.Exception;
                }
            });
            AsyncResult = new AsyncResultWrapper(action.BeginInvoke(null, null)); //call does't require callback.
            return AsyncResult;
        }

        /// <summary>
        /// Returns Result.Exception if BeginInvoke was never called; the delegate's EndInvoke waits
        /// if the send has not finished.
        /// </summary>
        public Result EndInvoke()
        {
            var wrapper = AsyncResult as AsyncResultWrapper;
            var rawResult =  wrapper == null ? null : wrapper.RawData as System.Runtime.Remoting.Messaging.AsyncResult;
            var action = rawResult == null ? null : rawResult.AsyncDelegate as Func<Result>;
            return action == null ? Result.Exception : action.EndInvoke(rawResult);
        }
    }

    class AsyncResultWrapper : IAsyncProcess
    {
        public AsyncResultWrapper(IAsyncResult result)
        {
            RawData = result;
        }

        /// <summary>
        /// From IProcess, for AsyncResultWrapper it is not supported.
        /// </summary>
        public float Progress { get { return 0.0f; } }

        public string Information { get; private set; }

        /// <summary>
        /// Always Ok, and Progress always 0; the real outcome comes only from EndInvoke.
        /// </summary>
        public ResultInfo Result { get { return ResultInfo.Ok; } }

        public bool IsCompleted { get { return RawData.IsCompleted; } }

        /// <summary>
        /// From IAsyncProcess, for AsyncResultWrapper it returns the state of the raw call.
        /// </summary>
        public object ResultObject { get { return RawData.AsyncState; } }

        public IAsyncResult RawData { get; private set; }

        public void Dispose()
        {
            //Raw code does't need to free a handle.
        }

    }
}
