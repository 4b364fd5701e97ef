/*
 * Disposable handle to a background operation exposing progress, information text, result and
 * completion state.
 */
using amazon.lib;
using System;

namespace threading
{
    public interface IAsyncProcess : IDisposable
    {
        float Progress { get; }
        string Information { get; }
        ralveto.ProgressAsyncInterface Process { get; }

        ResultInfo Result { get; }
        object ResultObject { get; }
        bool IsCompleted { get; }
    }
}
