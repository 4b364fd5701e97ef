/*
 * Tracks an async task's progress as a fraction clamped to 0..1, with an optional message,
 * operation counters and a one-shot cancel flag. Callers drive it through set and inc, and both
 * route reporting through the virtual doUpdate. The set method always reports, while inc reports
 * only once the value has drifted past threshold from value_reported.
 */
using System;
using amazon.lib;

namespace ralveto {
	public class ProgressAsyncBase : ProgressAsyncInterface {
		protected float value;
		/// <summary>
		/// The last value handed to listeners. Only doUpdate overrides such as ProgressAsync write
		/// it, and inc compares against it.
		/// </summary>
		protected float value_reported;
		/// <summary>
		/// The change from value_reported must strictly exceed this before inc reports. The set
		/// method ignores it.
		/// </summary>
		protected float threshold = 0.01f;
		protected string message;
        protected bool cancelRequest;
        protected bool isMainThreadUpdate;
        protected int operation;
        protected long complete;
        protected long total;

        public Action<ProgressAsyncInterface> update;
        private volatile bool taskEnded;
        public Action OnCancelRequest;

        public ProgressAsyncBase(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) {
            this.update = update;
            this.isMainThreadUpdate = isMainThreadUpdate;
        }

        public float Threshold {
            get { return threshold; }
            set { threshold = value; }
        }

        public bool TaskEnded {
            get { return taskEnded; }
            set { taskEnded = value; }
        }

        public int GetOperation(out long complete, out long total) {
            complete = this.complete;
            total = this.total;
            return operation;
        }

        public float Get() {
            return value;
        }
        public float Get(out string message) {
			message = this.message;
            return value;
        }

        public void AddCancelRequestListener(Action listener) {
            OnCancelRequest += listener;
        }
        public void RemCancelRequestListener(Action listener) {
            OnCancelRequest -= listener;
        }

        /// <summary>
        /// Only the first call sets the flag and invokes listeners. Later calls do nothing, so
        /// listeners added after that are never called.
        /// </summary>
        public void CancelRequest() {
            if (! cancelRequest) {
                cancelRequest = true;
                if (OnCancelRequest != null) {
                    OnCancelRequest();
                }
            }
        }

        public void forceUpdate() {
            doUpdate();
        }

        public bool IsMainThreadUpdate() {
            return isMainThreadUpdate;
        }

        /// <summary>
        /// For example, 1.3 becomes 1 and -0.2 becomes 0, so inc can overshoot without leaving the
        /// range.
        /// </summary>
        protected float clamp(float v) {
            if (v < 0f) {
                return 0f;
            } else if (v > 1f) {
                return 1f;
            } else {
                return v;
            }
        }

        public void setOperation(int operation, long complete, long total) {
            this.operation = operation;
            this.complete = complete;
            this.total = total;
        }

        public void set(float value, string message) {
			this.message = message;
			set(value);
        }
        public void set(float value) {
            this.value = clamp(value);
            doUpdate();
        }
        public void inc(float inc_value, string message) {
			this.message = message;
			inc (inc_value);
        }
        /// <summary>
        /// With threshold 0.01 and value_reported 0.5, steps of 0.004 give 0.504 and 0.508
        /// silently, then 0.512 differs by 0.012 and reports.
        /// </summary>
        public void inc(float inc_value) {
            value = clamp(value + inc_value);
            if (Math.Abs(value_reported - value) > threshold) {
                doUpdate();
            }
        }

        public bool isCancelRequest() {
            return cancelRequest;
        }

        /// <summary>
        /// This is a no-op here, so a bare base instance never reports or updates value_reported.
        /// </summary>
        protected virtual void doUpdate() {
            
        }
    }
}
