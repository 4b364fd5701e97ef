/*
 * Wraps a native LZMA2 library that compresses or uncompresses whole files between two paths, and
 * maps the native return codes to ResultInfo. Lzma2Compress runs on the calling thread but lets
 * callers through one at a time, using a queue of AutoResetEvents. The Request methods run work on
 * the thread pool and report through an answer callback, optionally on the main thread. Queued
 * CompressTasks share the complessTasks list and its lock. Setting a task's compressProgress
 * claims it, so no other path can also finish it. Native progress is turned into fractions of the
 * input length and passed to a ProgressAsyncInterface, which can also cancel.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Collections.Generic;

using vim;
using amazon.lib;

namespace ralveto
{
    public static class LZMA
    {
        /// <summary>
        /// compressProgressEvent returns 1 when a cancel was requested and 0 otherwise.
        /// </summary>
        public delegate int CompressProgress(ulong inSize, ulong outSize);

        /// <summary>Compression bits of a location's cloud_flags.</summary>
        public enum CompressFlags { Lzma2 = vim.ItemLocation.Flags.LZMA2 }

        const string LibraryPath = "lzmalib";
        /// <summary>
        /// On iOS the native functions are bound from the process itself rather than from a
        /// separate library.
        /// </summary>
        const string LibraryPathIOS = "__Internal";

        [DllImport(LibraryPath)]
        private static extern int Lzma2FileCompress(System.IntPtr inHandle, System.IntPtr outHandle, int threads, CompressProgress progress);

        [DllImport(LibraryPath)]
        private static extern int Lzma2FileUncompress(IntPtr inHandle, IntPtr outHandle, CompressProgress progress);

        [DllImport(LibraryPathIOS)]
        private static extern int Lzma2_PtrSizeIOS();

        [DllImport(LibraryPathIOS)]
        private static extern int Lzma2FileUncompressIOS(IntPtr inHandle, IntPtr outHandle, CompressProgress progress);

        [DllImport(LibraryPathIOS)]
        private static extern int Lzma2FileUncompressIOS_H(IntPtr inHandle, IntPtr outHandle, CompressProgress progress);

        /// <summary>
        /// On iPad, when this is set, uncompression passes it to native code and stores the call's
        /// own callback in curProgressIOS.
        /// </summary>
        public static CompressProgress unityProgressIOS;
        public static CompressProgress curProgressIOS;
        /// <summary>
        /// Values mirror the native return codes. Codes 13 to 15, and any other unlisted value,
        /// reach the default branch of LzmaResult2ResultInfo.
        /// </summary>
        private enum LzmaResult : int
        {
            OK = 0,
            ERROR_DATA = 1,
            ERROR_MEM = 2,
            ERROR_CRC = 3,
            ERROR_UNSUPPORTED = 4,
            ERROR_PARAM = 5,
            ERROR_INPUT_EOF = 6,
            ERROR_OUTPUT_EOF = 7,
            ERROR_READ = 8,
            ERROR_WRITE = 9,
            ERROR_PROGRESS = 10,
            ERROR_FAIL = 11,
            ERROR_THREAD = 12,

            ERROR_ARCHIVE = 16,
            ERROR_NO_ARCHIVE = 17,
        }

        /// <summary>
        /// Waiting callers in arrival order. The head entry belongs to the caller that is currently
        /// compressing.
        /// </summary>
        private static List<AutoResetEvent> compressQueue = new List<AutoResetEvent>();
        public static ResultInfo Lzma2Compress(string fromFilePath, string toFilePath, CompressProgress progress = null)
        {
            // On other runtimes it returns UnexpectedError without opening any file.
            bool checkVimRT = (HostApp.runtime == HostApp.Runtime.DontKnown || HostApp.runtime == HostApp.Runtime.Unity
                            || HostApp.runtime == HostApp.Runtime.Mac);
            if (!checkVimRT)
                return new ResultInfo(Result.UnexpectedError, null, null);

            AutoResetEvent mEvent = new AutoResetEvent(false);
            bool needWait = false;
            lock (compressQueue)
            {
                compressQueue.Add(mEvent);
                // The first caller runs at once, and later callers block until they are signalled.
                needWait = compressQueue.Count > 1;
            }
            if (needWait)
                mEvent.WaitOne();
            try
            {
                using (FileStream inFile = new FileStream(fromFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream outFile = new FileStream(toFilePath, FileMode.Create, FileAccess.Write))
                {
                    return lzma2Compress(inFile, outFile, progress);
                }
            }
            catch (IOException ioe){
                return new ResultInfo(Result.IOError, null, ioe);
            }
            catch (System.Exception se)
            {
                return new ResultInfo(Result.UnexpectedError, null, se);
            }
            finally
            {
                // Removes its own event and wakes the new head. For example, with A running and B
                // and C waiting, A's finish wakes B and B's finish wakes C.
                lock (compressQueue)
                {
                    compressQueue.Remove(mEvent);
                    if (compressQueue.Count > 0)
                        compressQueue[0].Set();
                }
            }
        }

        #region Uncompress async
        public static void RequestLzma2Uncompress(string fromFilePath, string toFilePath,
            System.Action<ResultInfo> answer = null, ProgressAsyncInterface progress = null, 
            bool answerInMainThread = false)
        {
            CompressTask task = new CompressTask(false, fromFilePath, toFilePath, answer, progress, answerInMainThread);
            
            bool checkVimRT = (HostApp.runtime == HostApp.Runtime.DontKnown || HostApp.runtime == HostApp.Runtime.Unity 
                            || HostApp.runtime == HostApp.Runtime.Mac);
            // On these runtimes each uncompress gets its own pool thread and runs alongside
            // others, outside the task queue. Other runtimes use the shared queue through start().
            if (checkVimRT)
            {
                ThreadPool.QueueUserWorkItem(_state => {
                    // Setting compressProgress marks the task as started, so a later cancel
                    // request cannot also finish it; a task cancelled before it starts is not run.
                    lock (complessTasks)
                    {
                        // If the task was already claimed, for instance by a cancel, it is not
                        // run.
                        if (task.compressProgress != null)
                            return;
                        task.compressProgress = task.compressProgressEvent;
                    }
                    task.doAnswer(task.exec());
                });
            }
            else
                task.start();
        }
        #endregion

        #region Compress async
        public static void RequestLzma2Compress(string fromFilePath, string toFilePath,
            System.Action<ResultInfo> answer = null, ProgressAsyncInterface progress = null,
            bool answerInMainThread = false)
        {
            CompressTask task = new CompressTask(true, fromFilePath, toFilePath, answer, progress, answerInMainThread);
            
            bool checkVimRT = (HostApp.runtime == HostApp.Runtime.DontKnown || HostApp.runtime == HostApp.Runtime.Unity
                            || HostApp.runtime == HostApp.Runtime.Mac);
            // On unsupported runtimes the answer is UnexpectedError, delivered from this call.
            if (checkVimRT)
                task.start();
            else
                task.doAnswer(new ResultInfo(Result.UnexpectedError, null, null));
        }

        /// <summary>
        /// Shared task queue whose head is the running task. It also serves as the lock for
        /// claiming tasks.
        /// </summary>
        private static List<CompressTask> complessTasks = new List<CompressTask>();
        private class CompressTask
        {
            private bool compress;
            private string fromFilePath;
            private string toFilePath;
            private System.Action<ResultInfo> answer;
            private ProgressAsyncInterface progress;
            private bool answerInMainThread;

            public CompressTask(bool compress, string fromFilePath, string toFilePath,
                System.Action<ResultInfo> answer, ProgressAsyncInterface progress, bool answerInMainThread)
            {
                this.compress = compress;
                this.fromFilePath = fromFilePath;
                this.toFilePath = toFilePath;
                this.answer = answer;
                this.progress = progress;
                this.answerInMainThread = answerInMainThread;
                // The listener is registered at construction, so a cancel requested before the
                // task starts is still seen.
                if (progress != null)
                    progress.AddCancelRequestListener(cancelRequestListener);
            }

            public void start()
            {
                lock (complessTasks)
                {
                    complessTasks.Add(this);
                    // Only the task that makes the list length 1 schedules the runner. Later tasks
                    // wait until the head's end calls doTryNext.
                    if (complessTasks.Count == 1)
                        ThreadPool.QueueUserWorkItem(_state => { doTryNext(); });
                }
            }

            /// <summary>
            /// Null means the task has not been claimed. Setting it, always under the complessTasks
            /// lock, claims the task and supplies the native progress callback.
            /// </summary>
            public CompressProgress compressProgress;
            private float fromFileLength;

            public ResultInfo exec()
            {
                try
                {
                    using (FileStream inFile = new FileStream(fromFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (FileStream outFile = new FileStream(toFilePath, FileMode.Create, FileAccess.Write))
                    {
                        // The input length is stored as the denominator for progress fractions.
                        fromFileLength = inFile.Length;
                        if (compress)
                            return lzma2Compress(inFile, outFile, compressProgress);
                        else
                            return lzma2Uncompress(inFile, outFile, compressProgress);
                    }
                }
                catch (IOException e)
                {
                    Log.Write(e.ToString());
                    return new ResultInfo(Result.IOError, null, e);
                }
                catch (System.Exception e)
                {
                    Log.Write(e.ToString());
                    return new ResultInfo(Result.UnexpectedError, null, e);
                }
            }

            public void doAnswer(ResultInfo res)
            {
                if (answer != null)
                {
                    // Answers sent to the main thread are queued through MainThreadActions and are
                    // not guarded here. Direct answers have their exceptions logged.
                    if (answerInMainThread)
                        vim.MainThreadActions.Add(() => answer(res));
                    else
                        try { answer(res); }
                        catch (System.Exception e) { Log.Write(e.ToString()); }
                }
            }

            private void doTryNext()
            {
                // All unpack tasks must run in separeted threads, because it's not exist normal cancelling thread answer from libs
                CompressTask curTask = null;
                lock (complessTasks)
                {
                    if (complessTasks.Count == 0)
                        return; // end
                    curTask = complessTasks[0];
                    // A head that is already claimed, for example by a cancel that is still
                    // finishing, is left alone.
                    if (curTask.compressProgress != null)
                        return;
                    curTask.compressProgress = curTask.compressProgressEvent;
                }
                ResultInfo res = curTask.exec();
                curTask.end(res);
            }

            private void end(ResultInfo res)
            {
                bool try_again_in_end = false;
                lock (complessTasks)
                {
                    // Decided before Remove: only a task that was the head, with others waiting,
                    // goes on to run the next one on the same thread after answering.
                    try_again_in_end = (complessTasks.Count > 1) && (complessTasks[0] == this);
                    complessTasks.Remove(this);
                }
                if (progress != null)
                    progress.RemCancelRequestListener(cancelRequestListener);
                doAnswer(res);
                if (try_again_in_end)
                    doTryNext();
            }

            private float prevProgress = -1;
            /// <summary>
            /// Progress is reported only after a change of more than 0.05. For a 1000-byte input,
            /// inSize 40 reports 0.04 (from -1), 80 is skipped (0.04 change), and 100 reports 0.10.
            /// </summary>
            public int compressProgressEvent(ulong inSize, ulong outSize)
            {
                if (progress == null)
                    return 0;
                if (progress.isCancelRequest())
                    return 1;
                float newProgress = (float)inSize / fromFileLength;
                if (System.Math.Abs(prevProgress - newProgress) > 0.05)
                {
                    prevProgress = newProgress;
                    progress.set(newProgress);
                }
                return 0;
            }

            /// <summary>
            /// A task that has not been claimed is claimed here, and end is queued with UserCancel.
            /// A task that is already running is stopped through compressProgressEvent returning 1.
            /// </summary>
            private void cancelRequestListener()
            {
                // Returns at once if no cancel has been requested.
                if (!progress.isCancelRequest())
                    return;
                lock (complessTasks)
                {
                    if (compressProgress != null)
                        return; // task is processing now
                    compressProgress = compressProgressEvent;

                    ThreadPool.QueueUserWorkItem(_state => { end(new ResultInfo(Result.UserCancel, null, null)); });
                    // EventHandlerCallback call into unmanaged code drop C# variables needed for callbacks
                }
            }
        }
        #endregion

        #region Private methods
        private static ResultInfo LzmaResult2ResultInfo(int _res)
        {
            LzmaResult res = (LzmaResult)_res;
            // Every error branch overwrites this value, and OK returns at once, so only error
            // results reach the log line below.
            ResultInfo resInfo = ResultInfo.Ok;
            switch (res)
            {
                case LzmaResult.OK:
                    return ResultInfo.Ok;
                case LzmaResult.ERROR_PROGRESS:
                    resInfo = new ResultInfo(Result.UserCancel, null, null);
                    break;
                case LzmaResult.ERROR_INPUT_EOF:
                case LzmaResult.ERROR_OUTPUT_EOF:
                case LzmaResult.ERROR_READ:
                case LzmaResult.ERROR_WRITE:
                    resInfo = new ResultInfo(Result.IOError, string.Format("Lzma error: {0}", res), null);
                    break;
                case LzmaResult.ERROR_MEM:
                    resInfo = new ResultInfo(Result.OutOfMemory, string.Format("Lzma error: {0}", res), null);
                    break;

                case LzmaResult.ERROR_DATA:
                case LzmaResult.ERROR_CRC:
                case LzmaResult.ERROR_UNSUPPORTED:
                case LzmaResult.ERROR_PARAM:
                case LzmaResult.ERROR_FAIL:
                case LzmaResult.ERROR_THREAD:
                case LzmaResult.ERROR_ARCHIVE:
                case LzmaResult.ERROR_NO_ARCHIVE:
                    resInfo = new ResultInfo(Result.UnexpectedError, string.Format("Lzma error: {0}", res), null);
                    break;
                default:
                    resInfo = new ResultInfo(Result.UnexpectedError, string.Format("Lzma error: {0}", _res), null);
                    break;
            }
            Log.Write("Lzma ResultInfo: {0}, error {1}", resInfo, _res);
            return resInfo;
        }

        private static ResultInfo lzma2Compress(FileStream inFile, FileStream outFile, CompressProgress progress = null)
        {
            // The native compressor is given one thread per logical processor.
            int processorCount = System.Environment.ProcessorCount;
            int lzmaRes = Lzma2FileCompress(inFile.Handle, outFile.Handle, processorCount, progress);
            return LzmaResult2ResultInfo(lzmaRes);
        }

        private static ResultInfo lzma2Uncompress(FileStream inFile, FileStream outFile, CompressProgress progress = null)
        {
            int lzmaRes = 0;
            // iPad always uses the _H entry point. Without unityProgressIOS it gets no callback,
            // so it has neither progress nor cancel.
            if (HostApp.runtime == HostApp.Runtime.IPad)
            {
                if (unityProgressIOS != null)
                {
                    curProgressIOS = progress;
                    lzmaRes = Lzma2FileUncompressIOS_H(inFile.Handle, outFile.Handle, unityProgressIOS);
                }
                else
                    lzmaRes = Lzma2FileUncompressIOS_H(inFile.Handle, outFile.Handle, null);
            }
            else
                lzmaRes = Lzma2FileUncompress(inFile.Handle, outFile.Handle, progress);
            return LzmaResult2ResultInfo(lzmaRes);
        }
        #endregion
    }
}
