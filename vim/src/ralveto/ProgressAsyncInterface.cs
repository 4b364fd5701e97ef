/*
 * Contract for progress shared between a worker and its observers: a worker reports through set,
 * inc and setOperation, observers read through Get and GetOperation, and cancellation goes through
 * CancelRequest, isCancelRequest and registered listener actions.
 */
using System;

namespace ralveto
{
    public interface ProgressAsyncInterface
    {

        int GetOperation(out long complete, out long total);
        float Get();
        float Get(out string message);

        void AddCancelRequestListener(Action listener);
        void RemCancelRequestListener(Action listener);
        void CancelRequest();

        float Threshold { get; set; }

        bool TaskEnded { get; set; }

        void setOperation(int operation, long complete, long total);
        void set(float value, string message);
        void set(float value);

        void inc(float inc_value, string message);
        void inc(float inc_value);
        void forceUpdate();

        bool isCancelRequest();
        bool IsMainThreadUpdate();
    }
}
