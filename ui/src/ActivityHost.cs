using System;
using System.Collections.Generic;
using UnityEngine;
using LightWeightSaga;

public class ActivityHost : MonoBehaviour
{
    private RoutingSlip currentRoutingSlip = null;

    private readonly Queue<RoutingSlip> routingSlips = new Queue<RoutingSlip>();

    private void Start()
    {
    }

    /// <summary>
    /// Routing slips run one at a time; the next is taken only after the current one reports
    /// completion. A slip already completed is dequeued but never started, and the next one is
    /// taken on a later frame.
    /// </summary>
    private void Update()
    {
        if (currentRoutingSlip == null && routingSlips.Count > 0)
        {
            currentRoutingSlip = routingSlips.Dequeue();
            Debug.Log(String.Format("Processing currentRoutingSlip "));
            if (!currentRoutingSlip.IsCompleted)
            {
                StartCoroutine(currentRoutingSlip.Process(this, OnRoutingSlipFinishExecution));
            }
            else
            {
                currentRoutingSlip = null;
            }
        }
    }

    private void OnRoutingSlipFinishExecution(IEnumerable<WorkLog> logs)
    {
        Debug.Log(String.Format("RoutingSlip finished execution"));
        foreach (var workLog in logs)
        {
            Debug.Log(String.Format("Activity Type: {0} Result: {1}",workLog.ActivityType, workLog.Result));
            if (workLog.Result == WorkResult.Failed)
            {
                Debug.Log(String.Format("Error Message: " + workLog.ErrorMessage));
            }
        }
        // Clearing this lets Update start the next queued slip.
        currentRoutingSlip = null;
    }

    public void AddRoutingSlip(RoutingSlip newRoutingSlip)
    {
        Debug.Log(String.Format("Adding RoutingSlip to queue"));
        routingSlips.Enqueue(newRoutingSlip);
    }
}
