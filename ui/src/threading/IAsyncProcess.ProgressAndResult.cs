/*
 * Disposable handle on a running operation: progress, status text, completion flag, its ResultInfo
 * and its raw result.
 */
using System;
using amazon.lib;

namespace threading
{
    public interface IAsyncProcess : IDisposable
    {
        float Progress { get; }
        string Information { get; }
        ResultInfo Result { get; }

        bool IsCompleted { get; }

        object ResultObject { get; }
    }
}
