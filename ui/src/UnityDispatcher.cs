/*
 * Runs work queued from any thread on the Unity main thread by draining action and coroutine
 * queues in LateUpdate of this component. Each kind has a pair of queues under its own lock:
 * callers add to the aux queue, and LateUpdate runs the current queue and then swaps the aux one
 * in. Work queued during a frame therefore runs in the next frame's LateUpdate. Invoke and Invoke2
 * block the caller by spinning until the queued work reports completion, so they only return when
 * called from a thread other than the one running LateUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class UnityDispatcher:MonoBehaviour {
    /// <summary>
    /// LateUpdate holds this lock while it runs every queued action, so BeginInvoke callers wait
    /// until the whole batch has finished.
    /// </summary>
    private static object actionsLocker = new object();
    /// <summary>
    /// actionsQueue is the batch LateUpdate is running, and actionsQueueAux collects new work for
    /// the next frame.
    /// </summary>
    private static Queue<Action> actionsQueue = new Queue<Action>();
    private static Queue<Action> actionsQueueAux = new Queue<Action>();

    private static object coroutineLocker = new object();
    private static Queue<IEnumerator> coroutineQueue = new Queue<IEnumerator>();
    private static Queue<IEnumerator> coroutineQueueAux = new Queue<IEnumerator>();

    /// <summary>
    /// Holds false for a coroutine that has started and true once it has finished, keyed by the
    /// enumerator instance.
    /// </summary>
    private static readonly IDictionary<IEnumerator, bool> _actionsInProgreess = new Dictionary<IEnumerator, bool>();

    public static void BeginInvoke(Action action) {
        lock(actionsLocker) {
            actionsQueueAux.Enqueue(action);
        }
    }

    /// <summary>
    /// An exception from the action is not passed back to this caller; it is thrown from the lambda
    /// inside LateUpdate.
    /// </summary>
    public static void Invoke(Action action) {
        var done = false;
        // The completion flag is set once the action returns or throws.
        BeginInvoke(()=> {
            try {
                action();
            } finally {
                done = true;
            }
        });
        while(!done)
            Thread.Sleep(0);
    }

    private static IDictionary<IEnumerator, bool> ActionsInProgreess {
        get {
            lock(coroutineLocker) {
                return _actionsInProgreess;
            }
        }
    }

    public static void BeginInvoke(IEnumerator action) {
        lock(coroutineLocker) {
            coroutineQueueAux.Enqueue(action);
        }
    }

    /// <summary>
    /// The factory runs on the calling thread, and the enumerator it returns is both the queued
    /// coroutine and the dictionary key that is polled.
    /// </summary>
    public static void Invoke2(Func<IEnumerator> action) {
        var coroutine = action();
        BeginInvoke(coroutine);
        var isCoroutinePerformed = false;
        // TryGetPerformed fails until Coroutine has registered the key, and the value turns true
        // only after MoveNext returns false.
        while(!TryGetPerformed(coroutine, out isCoroutinePerformed) || !isCoroutinePerformed)
            Thread.Sleep(0);
    }

    private static bool TryGetPerformed(IEnumerator coroutine, out bool performed) {
        lock(coroutineLocker) {
            return _actionsInProgreess.TryGetValue(coroutine, out performed);
        }
    }

    private IEnumerator Coroutine(IEnumerator enumerator) {
        lock (coroutineLocker) {
            ActionsInProgreess[enumerator] = false;
        }
        
        // Each step waits for what the inner enumerator yielded, or the end of the frame if it yielded null.
        while(enumerator.MoveNext())
            yield return enumerator.Current ?? new WaitForEndOfFrame();

        // A coroutine whose MoveNext throws never reaches this point.
        lock (coroutineLocker) {
            ActionsInProgreess[enumerator] = true;
        }
    }

    private void LateUpdate() {
        lock(actionsLocker) {
            while(actionsQueue.Count != 0) {
                var action = actionsQueue.Dequeue();

                if(action != null)
                    action();
            }

            // Swapping the queues instead of moving their items means actions queued while this
            // batch runs, even by the actions themselves, wait for the next frame.
            actionsQueue = actionsQueueAux;
            actionsQueueAux = new Queue<Action>();
        }

        lock (coroutineLocker) {
            while (coroutineQueue.Count != 0)
            {
                var routine = coroutineQueue.Dequeue();
                if (routine != null)
                    StartCoroutine(Coroutine(routine));
            }
            
            coroutineQueue = coroutineQueueAux;
            coroutineQueueAux = new Queue<IEnumerator>();
        }
    }
}
