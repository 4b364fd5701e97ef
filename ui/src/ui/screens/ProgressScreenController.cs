/*
 * Runs queued asynchronous processes one at a time in a single coroutine, showing the operation,
 * information and progress of the one running. CurrentProcess is shared by the queue guard, the
 * run loop and the close handler. The close button suspends the running process while the user is
 * asked, then cancels or resumes it.
 */
using System.Collections;
using System.Collections.Generic;

using application.logic;
using aux;
using iGUI;
using ui.common;
using UnityEngine;

namespace ui.screens
{
    /// <summary>
    /// The progress screen: runs the processes queued by ProgressScreen.Run one after another,
    /// switching to PROGRESS_SCREEN while one runs, and shows its operation, information and
    /// progress. The close button asks before the process is given the Cancel decision. Leaving the
    /// screen is left to each process's finish action.
    /// </summary>
    public sealed class ProgressScreenController : ui.common.Screen
    {
        [SerializeField]
        private Element operationLabel;
        [SerializeField]
        private Element informationLabel;
        [SerializeField]
        private iGUIFloatHorizontalSlider progressBar;
        [SerializeField]
        private Element closeButton;

        private readonly Queue<@async.EnumerableProcess> processes = new Queue<@async.EnumerableProcess>();

        public @async.EnumerableProcess CurrentProcess { get; private set; }

        public bool QueueProcess(@async.EnumerableProcess process)
        {
            // Null, the running process and one already waiting are refused with false, so no
            // process is queued twice at once.
            if (process == null || process == CurrentProcess || processes.Contains(process))
                return false;
            processes.Enqueue(process);
            // StartCoroutine runs RunQueue up to its first yield at once, which sets
            // CurrentProcess, so calls made while the loop runs only enqueue.
            if (CurrentProcess == null)
                StartCoroutine(RunQueue());
            return true;
        }

        protected override void Start()
        {
            base.Start();
            if (closeButton != null)
                closeButton.clickCallback += OnCloseClicked;
        }

        private IEnumerator RunQueue()
        {
            while (processes.Count > 0)
            {
                var process = processes.Dequeue();
                CurrentProcess = process;
                // These handlers are removed after the run, so a finished process cannot write
                // over the next one's views.
                process.OnProgressWasChanged += ShowProgress;
                process.OnOperationNameWasChanged += ShowOperationName;
                process.OnInformationWasChanged += ShowInformation;
                // Current values are pushed now, or the previous process's text and progress would
                // stay until the first event.
                ShowOperationName(process.OperationName);
                ShowInformation(process.Information);
                ShowProgress(0f);
                if (closeButton != null)
                    closeButton.setEnabled(process.IsAbortable);

                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROGRESS_SCREEN;
                yield return StartCoroutine(process.Run());

                process.OnProgressWasChanged -= ShowProgress;
                process.OnOperationNameWasChanged -= ShowOperationName;
                process.OnInformationWasChanged -= ShowInformation;
            }
            // Cleared only once the queue is empty, so a process queued during the last run is
            // still taken by this loop.
            CurrentProcess = null;
        }

        private void OnCloseClicked()
        {
            var process = CurrentProcess;
            // Nothing is asked when no process runs, when it cannot be aborted or when it has
            // already completed.
            if (process == null || !process.IsAbortable || process.IsCompleted)
                return;
            // Suspended while the question is open; each answer below either cancels it or
            // continues it.
            process.Suspend();
            Singleton<MessageBoxWindow>.Instance.ShowConfirmation(UserText.BreakProgress, (bool ok) =>
            {
                // The message box returned to the screen before the progress one.
                if (!process.IsCompleted)
                    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROGRESS_SCREEN;
                if (ok)
                    process.ProvideUserDecision(MessageBoxWindow.UserDecisionEnum.Cancel, null);
                else
                    process.Continue();
            });
        }

        private void ShowProgress(float progress)
        {
            // Out-of-range values are clamped: 1.2 shows a full bar, -0.1 an empty one.
            if (progressBar != null)
                progressBar.setValue(Mathf.Clamp01(progress));
        }

        private void ShowOperationName(string text)
        {
            if (operationLabel != null)
                operationLabel.Title = text ?? string.Empty;
        }

        private void ShowInformation(string text)
        {
            if (informationLabel != null)
                informationLabel.Title = text ?? string.Empty;
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Message and modal boxes opened over it, such as the close confirmation, leave it as
            // it is.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            // Any other state minimizes it; PROGRESS_SCREEN expands it.
            Minimized = to != ScreensEnum.PROGRESS_SCREEN;
        }
    }
}
