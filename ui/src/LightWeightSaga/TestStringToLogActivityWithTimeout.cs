/*
 * Test activity that waits a given number of seconds and then logs a message as a warning. It
 * records an Ok work log before waiting and reads the optional "timeout" and "message" arguments.
 * When those are absent it falls back to a zero-second wait and an empty message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using amazon.lib.Notifier;
using aux;
using vim;

namespace LightWeightSaga
{
    public class TestStringToLogActivityWithTimeout : Activity
    {        
        public override IEnumerator DoWork(WorkItem item)
        {
            WorkLog = new WorkLog (this, WorkResult.Ok);
            var args = item.Arguments;

            {
                int timeout = 0;
                
                object timeoutObj;
                if (args.TryGetValue ("timeout", out timeoutObj))
                {
                    // Convert.ToInt32 accepts a boxed int or a numeric string, so 5 and "5" both
                    // give a five-second wait.
                    timeout = Convert.ToInt32 (timeoutObj);
                }

                Debug.Log (string.Format ("Activity: {0} WaitFor: {1}", GetType (), timeout));

                // Do work. In return will wait!
                yield return new WaitForSeconds (timeout);
            }

            string message = string.Empty;

            object messageObj;
            if (args.TryGetValue ("message", out messageObj))
            {
                message = Convert.ToString (messageObj);
            }

            Debug.LogWarning (message);
        }

    }
}
