/*
 * Base for processes written as one iterator-style method. The constructor takes ProcessRoutine as
 * the Process and marks the process abortable, and Finalizer runs after the base Dispose, so it
 * sees the final state and Result.
 */
namespace async {
    using System.Collections;
    using System.Collections.Generic;
    using amazon.lib;
    using aux;
    using UnityEngine;

    public abstract class RoutineProcess : EnumerableProcess {
        protected abstract IEnumerable<float> ProcessRoutine();
        protected abstract void Finalizer();
        protected abstract override void ApplyUserDecision(MessageBoxWindow.UserDecisionEnum decision);
        
        public RoutineProcess() {
            Process = ProcessRoutine();
            IsAbortable = true;
        }

        public override void Dispose() {
            base.Dispose();
            Finalizer();
        }
    }
}
