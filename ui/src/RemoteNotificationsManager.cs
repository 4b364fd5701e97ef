/*
 * Opens a project and then a marker inside it, either on a call to OpenMarker or from command-line
 * arguments read once on the first Update. Awake subscribes to singleton events: AfterLoad sets
 * the project flags and OnMarkersAdded sets markersLoaded. The coroutines poll these shared fields
 * instead of receiving results directly. OpenMarkerRoutine runs OpenProjectRoutine, checks the
 * flags, then runs SelectMarker, which waits for markers and opens the one whose GUID matches.
 */
using application.logic;
using aux;
using System.Collections;
using System.Text.RegularExpressions;
using ui.common;
using ui.screens;
using UnityEngine;
using ralveto;

public class RemoteNotificationsManager : MonoBehaviour 
{
    void Awake()
    {
        // These handlers feed the flags polled by the coroutines; the screen-state handler does
        // nothing.
        Singleton<FeaturesController>.Instance.CurrentStateChanged += InstanceOnCurrentStateChanged;
        Singleton<ProjectOpener>.Instance.AfterLoad += AfterProjectLoaded;
        Singleton<Markers2>.Instance.OnMarkersAdded += InstanceOnMarkersAdded;
    }


	void Start ()
	{
	}

    void SimulateNotificationThroughCMD()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        string projectID = string.Empty;
        string markerID = string.Empty;
        foreach (var each in args)
        {
            // Every argument is tested against both patterns, and a later match overwrites an
            // earlier one. The capture stops at &, # or a space, so "-projectID=ab&c" yields "ab".
            // A bare "-projectID=" still succeeds and sets an empty value.
            Match match = Regex.Match(each, "-projectID=(?<projectID>[^&# ]*)");
            Group captureProjectID = match.Groups["projectID"];

            if (captureProjectID.Success)
            {
                projectID = captureProjectID.Value;
            }

            match = Regex.Match(each, "-markerID=(?<markerID>[^&# ]*)");
            Group capturMarkerID = match.Groups["markerID"];

            if (capturMarkerID.Success)
            {
                markerID = capturMarkerID.Value;
            }

        }
        // Both IDs must be non-empty, otherwise no marker is opened.
        if (!string.IsNullOrEmpty(markerID) && !string.IsNullOrEmpty(projectID))
        {
            OpenMarker(projectID, markerID);
        }
    }


    bool projectLoading = false;
    bool projectLoadedSuccessful = false;
    bool markersLoaded = false;
    bool triedToSimulate = false;
	void Update () 
	{
        // Runs on the first frame only, after Awake has subscribed to the load events.
        if(!triedToSimulate)
        {
            SimulateNotificationThroughCMD();
            triedToSimulate = true;
        }
	}

    void InstanceOnCurrentStateChanged(ScreensEnum screensEnum, ScreensEnum @enum)
    {
    }

    public void OpenMarker(string projectID, string markerID)
    {
        Debug.Log(string.Format("Handling received project {0} and marker {1}", projectID, markerID));
        // When authorization is needed, the request is dropped and not retried.
        if (!Singleton<RevisionControl>.Instance.NeedAuthorization)
        {
            StartCoroutine(OpenMarkerRoutine(projectID, markerID));
        }
    }

    IEnumerator OpenMarkerRoutine(string projectID, string markerID)
    {
        // Cleared so SelectMarker waits for an OnMarkersAdded that comes after this request.
        markersLoaded = false;
        yield return StartCoroutine(OpenProjectRoutine(projectID));
        // If AfterLoad never fired, projectLoading stays true and the marker step is skipped.
        if (projectLoading || !projectLoadedSuccessful)
        {
            Debug.LogWarning(string.Format("Could not load project with id {0}", projectID));
            yield break;
        }

        Debug.LogWarning("Selecting marker :" + markerID);
        yield return StartCoroutine(SelectMarker(markerID));
        Debug.LogWarning("End");

    }

    IEnumerator OpenProjectRoutine(string projectID)
    {
        var projectTitle = string.Empty;
        projectLoading = true;
        // The opener receives an empty title and only the ID; on false the flags record failure
        // for OpenMarkerRoutine to check.
        if (!Singleton<ProjectOpener>.Instance.Open(projectTitle, projectID))
        {
            projectLoading = false;
            projectLoadedSuccessful = false;
            yield return null;
        }
        // Polls once per frame until the opener is no longer busy, then yields one more frame.
        while (Singleton<ProjectOpener>.Instance.Buzy)
        {

            yield return null;
        }
        yield return null;
    }

    IEnumerator SelectMarker(string markerID)
    {
        Debug.LogWarning("Project Loaded!!! 101010101");
        Singleton<SceneScreen>.Instance.OpenWithIssueTracker();

        yield return null;
        // Waits with no time limit until InstanceOnMarkersAdded sets the flag.
        while (!markersLoaded)
        {
            yield return null;
        }

        foreach (var eachMarker in Singleton<Markers2>.Instance.markers)
        {
            Debug.Log(string.Format("Marker ID {0} Guid {1}", eachMarker.data.Id, eachMarker.data.GUID));
            // Compares against the GUID's string form and does not stop at the first match, so
            // every equal marker is opened.
            if (eachMarker.data.GUID.ToString() == markerID)
            {
                Singleton<GUIMarkers>.Instance.OpenMarkersAndPanels(eachMarker, true, false);
            }
        }

    }


    void AfterProjectLoaded(Project project)
    {

        projectLoadedSuccessful = true;
        projectLoading = false;
    }

    void InstanceOnMarkersAdded(System.Collections.Generic.List<MarkerComponent> markerComponents)
    {

        markersLoaded = true;
    }
}
