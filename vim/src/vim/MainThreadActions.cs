/*
 * Static entry points that pass actions, timed actions, exception listeners and tickers on to the
 * instance held in cur. While cur is null every call does nothing, and Rem and RemTicker return
 * false.
 */
namespace vim {
    public class MainThreadActions {
        /// <summary>
        /// Only this class or a subclass can assign it; the base virtuals ignore their input, so a
        /// plain MainThreadActions in cur accepts calls and drops them.
        /// </summary>
        protected static MainThreadActions cur;
        protected virtual void add(System.Action action) { }
        protected virtual void add(double timeout_sec, System.Action action) { }
        protected virtual bool rem(System.Action action) { return false; }
        protected virtual void addExceptionListener(System.Action<System.Exception> listener) { }
        protected virtual void addTicker(System.Action ticker) { }
        protected virtual bool remTicker(System.Action ticker) { return false; }
        public static void Add(System.Action action) {
            if (cur == null)
                return;
            cur.add(action);
        }

        public static void Add(double timeout_sec, System.Action action) {
            if (cur == null)
                return;
            cur.add(timeout_sec, action);
        }

        public static bool Rem(System.Action action) {
            if (cur == null)
                return false;
            return cur.rem(action);
        }

        public static void AddExceptionListener(System.Action<System.Exception> listener) {
            if (cur == null)
                return;
            cur.addExceptionListener(listener);
        }

        public static void AddTicker(System.Action ticker) {
            if (cur == null)
                return;
            cur.addTicker(ticker);
        }
        public static bool RemTicker(System.Action ticker) {
            if (cur == null)
                return false;
            return cur.remTicker(ticker);
        }
    }
}
