/*
 * Ruler mode contract with enable and disable hooks, a per-tick update, a statistics flag and
 * issue-creation notifications.
 */
using vim;
using UnityEngine;
using iGUI;

public interface IRulerMode
{
    bool sendStatisticsOnMove { get; set; }

	void OnEnabled();

    void OnDisabled();

	void Tick();

    void OnCreatingIssue();

    void OnFinishedIssueCreation();
}
