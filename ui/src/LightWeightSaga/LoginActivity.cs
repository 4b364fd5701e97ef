/*
 * Activity that always fails: the exception raised inside DoWork is caught and its message stored
 * on a Failed WorkLog.
 */
using System;
using System.Collections;
using ui.screens;

namespace LightWeightSaga
{
    public class LoginActivity : Activity
    {
        public override IEnumerator DoWork(WorkItem item)
        {
            WorkLog = new WorkLog(this, WorkResult.Failed);

            try
            {
                throw new Exception("My test exception!");
            }
            catch (Exception ex)
            {
                WorkLog.ErrorMessage = ex.Message;
            }

            // Yields one frame so the work finishes as a coroutine step.
            yield return null;
        }
    }
}
