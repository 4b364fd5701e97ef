/*
 * Measures the minimum distance between two scene objects chosen by double-clicks.
 * TwoObjModeUpdate collects the first and second distinct objects and highlights them. Once both
 * are set, it starts the CalculateDistance coroutine, which steps through
 * TrianlgesHelper.MesureDistance one frame at a time and updates the progress GUI. It then places
 * the two sphere endpoints at the closest points it found. The cancel flag, set from the GUI's
 * cancel button or when the mode is disabled, stops the coroutine at its next step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;

public class RulerTwoObjMode : RulerModeBase
{
    [SerializeField]
    private RulerProgressGUI progressGui;
    private ObjectHighlighter highlighter { get { return Singleton<ObjectHighlighter>.Instance; } } 
    private SceneBuilder2.ObjectColliderMem obj1;
	private SceneBuilder2.ObjectColliderMem obj2;
    private bool cancel;
    /// <summary>
    /// The longest time in seconds between two presses for them to count as a double-click.
    /// </summary>
    private float delta = 0.3f;
    private DateTime lastClick = new DateTime();

    /// <summary>
    /// The progress GUI's cancel button sets the cancel flag.
    /// </summary>
    private void Awake()
    {
        progressGui.onCancel += HandleCancelProgress;
    }

	/// <summary>
	/// Entering the mode removes any endpoints and object choices left from earlier, so each
	/// measurement starts from empty.
	/// </summary>
	public override void OnEnabled()
	{
		base.OnEnabled();
		obj1 = null;
		Singleton<Ruler>.Instance.DestroyRulerEndpoint(point1);
		point1 = null;
		obj2 = null;
		Singleton<Ruler>.Instance.DestroyRulerEndpoint(point2);
		point2 = null;
		highlighter.RemoveHighlighting();
	}
	
	public override void Tick()
    {		
        TwoObjModeUpdate();
    }
	
	public override void OnDisabled()
	{
	    obj1 = null;
	    obj2 = null;
        highlighter.RemoveHighlighting();
        // Sets the cancel flag, so a calculation still running stops at its next step.
        HandleCancelProgress();
	}

    private void TwoObjModeUpdate()
    {
        // Input is ignored while both objects are set, which covers the whole time a calculation
        // is running.
        if (obj1 != null && obj2 != null)
        {
            return;
        }

        if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
        {
            // lastClick is updated only on presses that are not double-clicks, so the second press
            // is timed from the first. Either mouse button counts.
            if ((DateTime.Now - lastClick).TotalSeconds < delta)
            {
                Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
                SceneBuilder2.RaycastHitObj hitInfo;
                if (SceneBuilder2.Instance.Raycast(ray, out hitInfo))
                {
                    SceneBuilder2.ObjectColliderMem obj = hitInfo.obj as SceneBuilder2.ObjectColliderMem;

                    if (obj != null)
                    {
                        if (obj1 == null)
                        {
                            obj1 = obj;
                        }
                        // The second object must differ from the first, so a double-click on the
                        // first object again does not pick a pair.
                        if (obj2 == null && obj1 != obj)
                        {
                            obj2 = obj;
                        }
                        HighlightObjects();
                    }
                }
                if (obj1 != null && obj2 != null)
                {
                    if (sendStatisticsOnMove)
                    {
                        sendStatisticsOnMove = false;
                        Statistics.AddStat(StatActionType.Ruler, "type", "Objects");
                    }

                    // The calculation runs only once both objects are set.
                    StartCoroutine(CalculateDistance());
                }
            }
            else
            {
                lastClick = DateTime.Now;
            }
        }
    }

    /// <summary>
    /// Highlighting is hidden while an issue is being created and restored afterwards through
    /// HighlightObjects.
    /// </summary>
    public override void OnCreatingIssue()
    {
        highlighter.RemoveHighlighting();
    }

    public override void OnFinishedIssueCreation()
    {
        HighlightObjects();
    }

    /// <summary>
    /// Highlights both chosen objects in green.
    /// </summary>
    private void HighlightObjects()
    {
        List<ObjectHighlighter.HighlightData> data = new List<ObjectHighlighter.HighlightData>();
        data.Add(new ObjectHighlighter.HighlightData(obj1, Color.green));
        data.Add(new ObjectHighlighter.HighlightData(obj2, Color.green));
        highlighter.HighLightObjects(data);
    }
    
    private void HandleCancelProgress()
    {
        cancel = true;
    }

    /// <summary>
    /// Runs the measurement as a coroutine, so the interface keeps working. It waits one frame
    /// between steps and updates the progress bar with each step's output.
    /// </summary>
    private IEnumerator CalculateDistance()
    {
        yield return new WaitForEndOfFrame();

        // The flag is reset when a new run starts, so a cancel from an earlier run does not end
        // this one.
        cancel = false;
        progressGui.Visible = true;
        progressGui.SetProgress(0);

        TrianlgesHelper.Output output = new TrianlgesHelper.Output();
        IEnumerable<TrianlgesHelper.Output> process = TrianlgesHelper.MesureDistance(obj1, obj2);
        foreach (TrianlgesHelper.Output x in process)
        {
            yield return new WaitForEndOfFrame();
            // On cancel, the chosen objects and the highlighting are cleared and the endpoints are
            // left as they were.
            if (cancel)
            {
                obj1 = null;
                obj2 = null;
                highlighter.RemoveHighlighting();
                ExitFromProgressGui();
                yield break;
            }
            // Only the last output is used; its minPoint1 and minPoint2 become the endpoint
            // positions.
            output = x;
            progressGui.SetProgress(output.progress);
        }
        ExitFromProgressGui();

        // Existing endpoints are moved and missing ones are created.
        if (point1 == null)
        {
            point1 = Singleton<Ruler>.Instance.CreateRulerEndpoint(output.minPoint1, RulerEndpoint.Type.Sphere);
        }
        else
        {
            point1.transform.position = output.minPoint1;
        }

        if (point2 == null)
        {
            point2 = Singleton<Ruler>.Instance.CreateRulerEndpoint(output.minPoint2, RulerEndpoint.Type.Sphere);
        }
        else
        {
            point2.transform.position = output.minPoint2;
        }
        // Clearing the objects lets the next double-click start a new pair, while the highlighting
        // stays.
        obj1 = null;
        obj2 = null;
    }

    /// <summary>
    /// Hides the progress GUI and calls renderDisableScreenshotRequest. It runs both when the
    /// calculation finishes and when it is cancelled.
    /// </summary>
    private void ExitFromProgressGui()
    {
        progressGui.Visible = false;
        SceneBuilder2.Instance.renderDisableScreenshotRequest();
    }
}
