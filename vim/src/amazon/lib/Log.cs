/*
 * Keeps an in-memory log shared by all threads, and echoes each line to the console, the debugger
 * and any writeLogEvent subscribers. Every Write overload checks Enabled and adds the current
 * indent, then passes the text to WriteImpl. WriteImpl stamps each line with a running number, the
 * thread id and the time. It keeps the first 100 lines for good in a header list and holds at most
 * 2000 later lines in a rolling window. A byte counter and a stopwatch, reset by StartCounting or
 * Clear, feed WriteTotalSize. WriteError keeps a count per error for GetErrorsString.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using ralveto;

[assembly: CLSCompliant(true)]
namespace amazon.lib
{
    public static class RalvetoExtensions
    {
        /// <summary>
        /// Sets Length to zero so the builder can be refilled, and returns the same instance so
        /// calls can be chained.
        /// </summary>
        public static StringBuilder Clear(this StringBuilder builder)
        {
            builder.Length = 0;
            return builder;
        }
    }

    public static class Log
    {
        public const char DELIM = '\u00A0';
        private const int HeaderSize = 100;
        private const int MaxLogSize = 2000;

        public delegate void WriteLogEventHandler(string str);
        /// <summary>
        /// Receives every finished line after the console output. Exceptions thrown by handlers are
        /// swallowed in doWriteStr.
        /// </summary>
        public static event WriteLogEventHandler writeLogEvent;

        public delegate void FlushLogEventHandler();
        public static event FlushLogEventHandler flushLogEvent;

        /// <summary>
        /// While false, every write, Flush and WriteTotalSize returns at once. LogDisabler switches
        /// it off and back on.
        /// </summary>
        public static bool Enabled = true;

        // Log.WriteLine("some log text")
        // Mute console only (and event)
        public static bool MuteConsoleWrite = false;

        /// <summary>
        /// Index into the combined header-plus-rolling log, which Send passes to FullLog as its
        /// start line. WriteImpl lowers it by one, down to zero, each time the rolling window drops
        /// its oldest line.
        /// </summary>
        public static int LineMarker
        {
            get { return lineMarker; }
            set { lineMarker = value; }
        }

        /// <summary>
        /// Rolling window of lines after the header, capped at MaxLogSize. It is also the lock
        /// object that guards both line lists.
        /// </summary>
        private static List<string> log = new List<string>();
        /// <summary>
        /// Holds the first HeaderSize lines ever written. Clear leaves it untouched.
        /// </summary>
        private static List<string> logHeader = new List<string>();
        private static int lineMarker = 0;
        static string indent = String.Empty;
        /// <summary>
        /// Increased by the num_bytes overloads. WriteTotalSize reports only when it exceeds 1, and
        /// StartCounting and Clear set it to 0.
        /// </summary>
        static int bytes = 1; // should be non zero
        private static Stopwatch sw = Stopwatch.StartNew();
        /// <summary>
        /// Copies the header lines and then the rolling lines into a new list under the log lock,
        /// so the caller can enumerate it while writers keep adding lines.
        /// </summary>
        public static List<string> GetLog()
        {
            lock (Log.log)
            {
                List<string> ret = new List<string>(logHeader);
                ret.AddRange(log);
                return ret;
            }
        }

        /// <summary>
        /// Shared scratch builder. Every use holds stringBufferLock, because formats running at the
        /// same time would mix their text.
        /// </summary>
        static StringBuilder stringBuffer = new StringBuilder(1024);
        static object stringBufferLock = new object();
        /// <summary>
        /// Counts every line ever written, evicted ones included, so the stored numbers keep rising
        /// past 2000.
        /// </summary>
        private static int totalLines;
        /// <summary>
        /// Stack of earlier indent widths saved by PushIndent.
        /// </summary>
        static List<int> indents = new List<int>();
        /// <summary>
        /// Day of month of the last write. Zero means nothing has been written yet.
        /// </summary>
        private static int last_day = 0;

        /// <summary>
        /// Key is the function name plus the exception message. Value is how many times that pair
        /// was reported.
        /// </summary>
        private static Dictionary<string, int> errorList = new Dictionary<string, int>();

        #region log flushing
        public static void Flush()
        {
            if (!Enabled)
                return;

            // Runs the flush handlers under stringBufferLock, so a flush waits for any formatted
            // write that holds the buffer. Handler exceptions are ignored.
            lock (stringBufferLock)
                if (flushLogEvent != null)
                    try { flushLogEvent(); }
                    catch { }
        }
        #endregion

        #region writing into log
        /// <summary>
        /// Without the DEBUG symbol, calls to this method and the evaluation of their arguments are
        /// removed at compile time.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugWrite(string format, params object[] prms)
        {
            Log.Write(format, prms);
        }

        // Simple string output
        public static void Write(string text)
        {
            if (!Enabled) return;
            WriteImpl(indent + text);
        }

        public static void Write(ralveto.Utils.GlobalConfig.LogFlag flags, string text)
        {
            if (ralveto.Utils.GlobalConfig.HasLogFlags(flags))
                Write(text);
        }

        public static void Write(ralveto.Utils.GlobalConfig.LogFlag flags, string format, params object[] prms)
        {
            if (ralveto.Utils.GlobalConfig.HasLogFlags(flags))
                Write(format, prms);
        }

        public static void Write(string format, params object[] prms)
        {
            if (!Enabled) return;
            lock (stringBufferLock)
            {
                // AppendFormat throws FormatException if the format string is malformed or refers
                // to a missing argument.
                stringBuffer.Clear().Append(indent).AppendFormat(format, prms);
                WriteImpl(stringBuffer.ToString());
            }
        }

        /// <summary>
        /// Console and debugger output are skipped while MuteConsoleWrite is set, but the event
        /// still fires. Failures in either sink are swallowed.
        /// </summary>
        static void doWriteStr(string str)
        {
            if (!MuteConsoleWrite)
            {
                try {
                    Console.WriteLine(str);
                    Debugger.Log(0, "c", str + "\n");
                }
                catch { }
            }
            if (writeLogEvent != null)
                try { writeLogEvent(str); }
                catch { }
        }
        static void WriteImpl(string str)
        {
            lock (log)
            {
                str = String.Format("{0,5}: tid:{1,3}: {2} : {3}", 
                    totalLines++, System.Threading.Thread.CurrentThread.ManagedThreadId,
                    Utils.TryGetDate("HH:mm:ss.fff"), str);

                // The first 100 lines fill the header. With 2000 lines already in the rolling
                // window, the 2101st line overall evicts the oldest rolling line.
                if (logHeader.Count < HeaderSize)
                    logHeader.Add(str);
                else
                {
                    if (log.Count >= MaxLogSize)
                    {
                        log.RemoveAt(0);
                        if (lineMarker > 0) lineMarker--;
                    }
                    log.Add(str);
                }
            }

            // This check runs outside the lock. When the day of month changes between writes, a
            // date line goes to the console and the event only, and is not stored.
            int now_date = System.DateTime.Now.Day;
            if (last_day == 0)
                last_day = now_date;
            else if (last_day != now_date)
            {
                last_day = now_date;
                string now_date_str = Utils.TryGetDate("yyyy:MM:dd");
                doWriteStr(now_date_str);
            }

            doWriteStr(str);
        }

        /// <summary> Writing with NUM_BYTES in info </summary>
        public static void Write(int num_bytes, string format, params object[] prms)
        {
            if (!Enabled) return;

            lock (stringBufferLock)
            {
                // Adds the size after " : ". For example, 2048 bytes gives "text : 2 KB".
                stringBuffer.Clear().Append(indent).AppendFormat(format, prms).Append(" : ");
                appendSizeString(stringBuffer, num_bytes);
                bytes += num_bytes;
                WriteImpl(stringBuffer.ToString());
            }
        }
        #endregion

        // Writing without NUM_BYTES
        public static void Write1(string format, params object[] prms)
        {
            if (!Enabled) return;
            // Level starts at 0, so Write1 produces nothing until Level is raised to 1 or more.
            if (Level >= 1)
                Write(format, prms);
        }

        internal static void Write1(int num_bytes, string format, params object[] prms)
        {
            if (!Enabled) return;
            if (Level >= 1)
                Write(num_bytes, format, prms);
            else
                bytes += num_bytes;
        }

        /// <summary>
        /// Below 500 the size is shown in bytes, below 10240 as KB with up to two decimals, below 1
        /// MiB as whole KB by integer division, and otherwise as MB. For example, 300 gives "300
        /// B", 1536 gives "1.5 KB", 20000 gives "19 KB" and 3145728 gives "3 MB". It returns the
        /// whole builder's text, not just the part it appended.
        /// </summary>
        public static string appendSizeString(StringBuilder stringBuffer, long n)
        {
            if (stringBuffer == null)
                stringBuffer = new StringBuilder();
            if (n < 500)
            { stringBuffer.Append(n); stringBuffer.Append(" B"); }
            else
                if (n < 10240)
            { stringBuffer.AppendFormat("{0:0.##} KB", 1f * n / 1024); }
            else if (n < 1048576)
            { stringBuffer.Append(n / 1024); stringBuffer.Append(" KB"); }
            else
            { stringBuffer.AppendFormat("{0:0.##} MB", 1f * n / 1048576); }

            return stringBuffer.ToString();
        }

        public static void StartCounting()
        {
            bytes = 0;
            sw = Stopwatch.StartNew();
        }

        public static void WriteTotalSize()
        {
            if (!Enabled) return;
            if (bytes > 1)
                lock (stringBufferLock)
                {
                    stringBuffer.Clear().Append(indent).Append("total : ");
                    appendSizeString(stringBuffer, bytes);
                    // 12345 ms formats as "12.3", giving ". Time elapsed : 12.3 sec".
                    stringBuffer.AppendFormat(". Time elapsed : {0} sec", (1f * sw.ElapsedMilliseconds / 1000).ToString("f1"));
                    WriteImpl(stringBuffer.ToString());
                }
        }

        internal static int Level { get; set; }

        /// <summary> Returns indentation. Set value only! </summary>
        internal static int Indent
        {
            get { return indent.Length; }
            // Rebuilds the indent as that many spaces. A negative value makes the string
            // constructor throw ArgumentOutOfRangeException.
            set { indent = new string(' ', value); }
        }

        /// <summary>
        /// Meant for a using block: the constructor pushes a 2-space indent and Dispose pops it.
        /// </summary>
        public class ScopedIndent : IDisposable
        {
            public ScopedIndent()
            {
                Log.PushIndent();
            }
            public void Dispose()
            {
                Log.PopIndent();
            }
        }

        /// <summary> Adds I spaces to done lines </summary>
		/// Note : public due to tests
        public static void PushIndent(int i=2)
        {
            // Saves the current width, so PopIndent restores that exact width even if Indent was
            // set directly in between.
            indents.Add(Indent);
            Indent += i;
        }

        /// <summary> Removes added indentation </summary>
		/// Note : public due to tests
        public static void PopIndent()
        {
            // Popping with nothing pushed does nothing.
            if (indents.Count == 0) return;
            Indent = indents[indents.Count - 1];
            indents.RemoveAt(indents.Count - 1);
        }

        /// <summary> Clears the log buffer </summary>
        public static void Clear()
        {
            // Resets the byte counter and the rolling lines and restarts the stopwatch. The
            // header, totalLines, the error list and lineMarker are left as they are.
            bytes = 0;
            lock (log)
                log.Clear();
            sw.Reset();
            sw.Start();
        }

        public static int LogLineCount
        {
            get { return (log.Count + logHeader.Count); }
        }

        public static string FullLog(int startLine = 0)
        {
            StringBuilder sb = new StringBuilder();
            FullLog(sb, startLine);
            return sb.ToString();
        }

        /// <summary>
        /// startLine indexes the combined list, header first. With 100 header lines, 50 rolling
        /// lines and startLine 120, the last 30 lines are appended. A startLine beyond the count
        /// appends nothing. GetLog takes the same lock again, which Monitor allows because it is
        /// re-entrant.
        /// </summary>
        public static void FullLog(StringBuilder sb, int startLine = 0)
        {
            if (sb == null) sb = new StringBuilder();
            lock (log)
            {
                if (log.Count + logHeader.Count < startLine)
                    return;
                List<string> temp_log = GetLog();
                List<string> range = startLine == 0 ? temp_log : temp_log.GetRange(startLine, temp_log.Count - startLine);

                foreach (string str in range)
                    sb.AppendLine(str);
            }
        }

        public static void ClearErrors()
        {
            errorList.Clear();
        }

        public static bool HasErrors
        {
            get { return (errorList.Count > 0); }
        }

        public static void GetErrorsString(StringBuilder sb)
        {
            if (!HasErrors)
                return;

            // Writes an "Errors:" line, then one "name : count" line per key.
            sb.AppendLine("Errors:");
            foreach (KeyValuePair<string, int> pair in errorList)
                sb.AppendFormat("{0} : {1}\n", pair.Key, pair.Value);
        }

        public static void WriteError(string funcName, Exception e)
        {
            Log.Write("ERROR at '{0}' : '{1}'", funcName, e == null ? string.Empty : e.ToString());

            // Once 100 distinct keys are stored, no key is added or incremented any more. The full
            // error text still goes to the log above.
            int num = HeaderSize;
            // All except 100 fisrt erros should be collapsed after the first 100
            string errorName = String.Format("{0} {1}", funcName, e == null ? string.Empty : e.Message);

            lock (errorList)
            {
                if (errorList.Count < num)
                {
                    int count;
                    // TryGetValue leaves count at 0 for a new key, so the first report stores 1.
                    errorList.TryGetValue(errorName, out count);
                    errorList[errorName] = ++count;
                }
            }
        }

        /// <summary>
        /// The returned object disables logging until it is disposed. Dispose sets Enabled to true
        /// whatever it was before, so in nested scopes the inner dispose turns logging back on.
        /// </summary>
        public static IDisposable DisableInScope()
        {
            return new LogDisabler();
        }

        private class LogDisabler : IDisposable
        {
            public LogDisabler()
            {
                Log.Enabled = false;
            }

            public void Dispose()
            {
                Log.Enabled = true;
            }
        }
    }
}
