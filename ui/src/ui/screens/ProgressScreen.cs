/*
 * Runs an IEnumerable<float> process on the progress screen through ProgressScreenController.
 * EnumerableProcessAPI3Wrapper adapts the process. It passes user decisions to an optional handler
 * and calls a finish action after Dispose. The static ProgressScreen keeps the last wrapper it
 * created, so changes to OperationName and Information reach the running process. Run copies their
 * current values into each new wrapper before it is queued.
 */
using System.Collections.Generic;

using aux;

using iGUI;

using ui.common;
using UnityEngine;

namespace ui.screens
{
    internal sealed class EnumerableProcessAPI3Wrapper : @async.EnumerableProcess
    {
        private System.Func<MessageBoxWindow.UserDecisionEnum, bool> OnUserMadeDecisionHandler;

        private event System.Action OnProcessHasFinished;

        public EnumerableProcessAPI3Wrapper(IEnumerable<float> process, System.Func<MessageBoxWindow.UserDecisionEnum, bool> errorHandler, System.Action finishAction, bool isCloseButtonEnabled = true, string information = "", string operation = "")
        {
            OnProcessHasFinished = finishAction;
            OnUserMadeDecisionHandler = errorHandler;
            IsAbortable = isCloseButtonEnabled;
            OperationName = operation;
            Information = information;
            Process = process;
        }

        /// <summary>
        /// The finish action runs after the base disposal completes.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (OnProcessHasFinished != null)
                OnProcessHasFinished();
        }

        protected override void ApplyUserDecision(MessageBoxWindow.UserDecisionEnum decision)
        {
            if (OnUserMadeDecisionHandler != null)
            {
                // The handler sees Terminate reported as Abort. If the handler returns true, the
                // original decision is carried out, so Terminate still terminates. If it returns
                // false, the process continues.
                MessageBoxWindow.UserDecisionEnum reported = decision != MessageBoxWindow.UserDecisionEnum.Terminate ? decision : MessageBoxWindow.UserDecisionEnum.Abort;
                if (OnUserMadeDecisionHandler(reported))
                {
                    if (decision == MessageBoxWindow.UserDecisionEnum.Terminate)
                        Terminate();
                    else
                        Abort();
                }
                else
                {
                    Continue();
                }
            }
            else
            {
                // Without a handler, the base class applies the decision.
                base.ApplyUserDecision(decision);
            }
        }
    }

    public static class ProgressScreen
    {
        private static string _operationName;
        private static string _information;
        private static EnumerableProcessAPI3Wrapper wrapper;


        public static string OperationName
        {
            get
            {
                return _operationName;
            }
            set
            {
                _operationName = value;
                // Also updates the process queued most recently, so a running operation's title
                // can be changed.
                if(wrapper!=null)
                    wrapper.OperationName = _operationName;
            }
        }
        public static string Information
        {
            get
            {
                return _information;
            }
            set
            {
                _information = value;
                if(wrapper!=null)
                    wrapper.Information = _information;
            }
        }

        /// <summary>
        /// Returns whatever QueueProcess reports for the new wrapper. The wrapper replaces the
        /// stored one even if queuing fails.
        /// </summary>
        public static bool Run(IEnumerable<float> enumerable, System.Func<MessageBoxWindow.UserDecisionEnum, bool> errorHandler, System.Action finishAction, bool isCloseButtonEnabled = true)
        {
            wrapper = new EnumerableProcessAPI3Wrapper( enumerable, errorHandler,  finishAction,  isCloseButtonEnabled, Information, OperationName);
            return Singleton<ProgressScreenController>.Instance.QueueProcess(wrapper);
        }
    }
}
