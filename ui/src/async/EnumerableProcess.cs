/*
 * Runs a process written as a sequence of float progress values as a Unity coroutine, with a state
 * machine that callers drive to suspend, continue, abort or terminate it. Run builds one coroutine
 * enumerator over Process. That enumerator publishes each yielded value as Progress and checks the
 * state between steps. When the coroutine ends, Dispose moves an in-progress run to Completed.
 * Progress, OperationName and Information raise their change events only on a real change, and a
 * user decision from a message box is mapped onto the same state calls.
 */
namespace async {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using amazon.lib;
    using aux;
    using UnityEngine;
    using UnityEngine.Assertions;
    using Object = UnityEngine.Object;

    public abstract class EnumerableProcess : threading.IAsyncProcess {
        /// <summary>
        /// Order matters: IsCompleted treats Completed, Aborted and Terminated, the members from
        /// Completed on, as finished.
        /// </summary>
        protected enum ExecutionStateEnum {
            None = -1,
            ReadyToStart,
            InProgress,
            Suspended,
            Completed,
            Aborted,
            Terminated
        }

        /// <summary>
        /// Starts at float.MinValue so that the first real value, 0 at run start, differs and
        /// raises OnProgressWasChanged.
        /// </summary>
        private float _progress = float.MinValue;
        public float Progress {
            get { return _progress; }
            set {
                if (_progress.Approximately(value)) return;
                _progress = value;
                if (OnProgressWasChanged != null) OnProgressWasChanged(_progress);
            }
        }
        public event Action<float> OnProgressWasChanged;

        /// <summary>
        /// ReadyToStart, InProgress and Suspended report false, while an aborted or terminated run
        /// reports true with Result set to EZAborted.
        /// </summary>
        public virtual bool IsCompleted => ExecutionState >= ExecutionStateEnum.Completed;
        
        public virtual ResultInfo Result { get; protected set; }
        public virtual object ResultObject => null;

        private string _operationName;
        public string OperationName {
            get { return _operationName; }
            set {
                if (_operationName == value) return;
                _operationName = value;
                if (OnOperationNameWasChanged != null) OnOperationNameWasChanged(_operationName);
            }
        }
        public event Action<string> OnOperationNameWasChanged;
        
        private string _information;
        public string Information {
            get { return _information; }
            set {
                if (_information == value) return;
                _information = value;
                if (OnInformationWasChanged != null) OnInformationWasChanged(_information);
            }
        }
        public event Action<string> OnInformationWasChanged;
        
        public IEnumerator Enumerator { get; private set; }
        protected IEnumerable<float> Process { get; set; }
        public bool IsAbortable { get; protected set; }

        private ExecutionStateEnum _executionState = ExecutionStateEnum.None;
        protected ExecutionStateEnum ExecutionState {
            get { return _executionState; }
            private set {
                if (_executionState == value) return;
                var oldState = _executionState;
                _executionState = value;
                Debug.LogFormat("    '{0}' has changed state:\n{1} => {2}", Process, oldState, _executionState);
            }
        }

        public EnumerableProcess() {
            // Assigns the field's own start value, so no event fires from the constructor.
            Progress = float.MinValue;
            IsAbortable = false;
            Result = ResultInfo.Ok;
            Enumerator = null;
            ExecutionState = ExecutionStateEnum.ReadyToStart;
        }

        /// <summary>
        /// No check of the current state is made, so this switches between Suspended and InProgress
        /// from whatever state the process is in.
        /// </summary>
        public void Suspend(bool isSuspended = true) {
            ExecutionState = isSuspended ? ExecutionStateEnum.Suspended : ExecutionStateEnum.InProgress;
        }
        public void Continue() {
            ExecutionState = ExecutionStateEnum.InProgress; 
        }
        public void Abort() {
            ExecutionState = ExecutionStateEnum.Aborted;
        }

        public void Terminate() {
            ExecutionState = ExecutionStateEnum.Terminated;
        }

        /// <summary>
        /// With externalConfirmation, its answer decides the outcome. It receives true only for an
        /// Ok decision, and a true result aborts the process while false continues it. Without it,
        /// ApplyUserDecision maps the decision.
        /// </summary>
        public void ProvideUserDecision(MessageBoxWindow.UserDecisionEnum decision, 
                                        Func<bool, bool> externalConfirmation) {
            Debug.LogFormat("    {0}\nuser decision: {0}, externalHandler: {1}", Process, decision, externalConfirmation);
            if (externalConfirmation != null) {
                var ok = decision == MessageBoxWindow.UserDecisionEnum.Ok;
                var newConfirmationAction = externalConfirmation(ok);
                if (newConfirmationAction)
                    Abort();
                else 
                    Continue();
                return;
            }
            ApplyUserDecision(decision);
        }

        protected virtual
        void ApplyUserDecision(MessageBoxWindow.UserDecisionEnum decision) {
                 // Decisions other than Cancel, Terminate and Ok leave the state unchanged.
                 if (decision == MessageBoxWindow.UserDecisionEnum.Cancel)      Abort();
            else if (decision == MessageBoxWindow.UserDecisionEnum.Terminate)   Terminate();
            else if (decision == MessageBoxWindow.UserDecisionEnum.Ok)          Continue();
        }

        public IEnumerator Run() {
            // A second call while a run exists returns the same enumerator instead of starting
            // another pass over Process.
            if (Enumerator != null) {
                Debug.LogWarningFormat("_____________ {0} _____________\nhas been started!, state: {1}, enumerator: {2}", this.Process, ExecutionState, this.Enumerator);
                return Enumerator;
            }
            // Dispose is handed to RunImpl, which wraps it in an ActionDisposer around the whole
            // run. Dispose also clears Enumerator, so Run can later start a fresh pass.
            Enumerator = RunImpl(Dispose);
            return Enumerator;
        }

        public virtual void Dispose() {
            Enumerator = null;
            // Only an in-progress run becomes Completed. Aborted and Terminated are kept, and
            // ReadyToStart stays when Process was null, so IsCompleted then stays false.
            if (ExecutionState == ExecutionStateEnum.InProgress)
                ExecutionState = ExecutionStateEnum.Completed;
            Debug.LogFormat("********* {0} ********\nhas been finished, result: {1}, executionState: {2}", this.Process, this.Result, this.ExecutionState);
        }
        
        private IEnumerator RunImpl(Action disposer) {
            using (new ActionDisposer(disposer)) {
                // A null Process ends the coroutine at once without leaving ReadyToStart.
                if (Process == null) yield break;
                ExecutionState = ExecutionStateEnum.InProgress;
                Result = ResultInfo.Ok;
                Debug.LogFormat("+++++++++ {0} ++++++++++\nhas been run", this.Process);
                Progress = 0f;
                // This wait comes after Progress is set to 0 and before the first step of Process
                // runs.
                yield return new WaitForSeconds(.3f);
                var rp = Process.GetEnumerator();
                while (rp.MoveNext()) {
                    Progress = rp.Current;
                    // At least one frame passes after every step, and the loop keeps yielding
                    // frames while the state is Suspended. A suspended process therefore pauses
                    // between steps, never inside one.
                    do
                        yield return new WaitForEndOfFrame();
                    while (ExecutionState == ExecutionStateEnum.Suspended);
                    // Abort and Terminate take effect only here, after the current step and its
                    // frame wait, and both give the same EZAborted result.
                    if (ExecutionState == ExecutionStateEnum.Aborted
                        || ExecutionState == ExecutionStateEnum.Terminated) {
                        Debug.LogFormat("_______ {0} ______\nhas been broken, state: {1}", this.Process, ExecutionState);
                        rp.Dispose();
                        Result = new ResultInfo(amazon.lib.Result.EZAborted);
                        yield break;
                    }
                }
                // After the last step, a suspended process still waits here until it is continued,
                // aborted or terminated, and only then does Dispose run.
                while (ExecutionState == ExecutionStateEnum.Suspended)
                    yield return new WaitForEndOfFrame();
            }
        }
        
        public override string ToString() {
            var toStr = base.ToString();
            toStr += $"\nProcess: {Process}\nState: {ExecutionState}\nResult: {Result}";
            return toStr;
        }
    }
}
