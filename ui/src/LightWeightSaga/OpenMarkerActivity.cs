using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using ui.screens;
using UnityEngine;

namespace LightWeightSaga
{
    public class OpenMarkerActivity : Activity
    {
        private bool markersLoaded = false;

        //by default will show panes and 'highlight' marker
        //but will not move camera to marker position
        public override IEnumerator DoWork(WorkItem item)
        {
            // The flag is reset on every run so an earlier run's event cannot end this wait.
            markersLoaded = false;

            Singleton<Markers2>.Instance.OnMarkersAdded += InstanceOnMarkersAdded; //NOTE: dont subs to OnMarkersLoaded, as some of markers can be created after this event (created via quick buttons)

            WorkLog = new WorkLog(this, WorkResult.Ok);
            Singleton<SceneScreen>.Instance.OpenWithIssueTracker();

            // The handler unsubscribes itself after the first markers added event, so each run
            // needs a fresh subscription before opening the issue tracker.
            yield return null;

            //wait until rebuild done
            while(!markersLoaded) {
                yield return null;
            }

            //search marker with this Guid
            string markerID = string.Empty;

            object markerIDObj;
            // The marker id is read only after markers are loaded; a missing argument fails the
            // activity without searching.
            if (item.Arguments.TryGetValue("markerid", out  markerIDObj))
            {
                markerID = Convert.ToString(markerIDObj);
            }
            else
            {
                WorkLog.Result = WorkResult.Failed;
                WorkLog.ErrorMessage = " provide markerid with activity ";
                yield break;
            }
            
            var markerWithIdExists = false;

            // Compares the GUID's string form with the argument, so the text must match exactly;
            // every matching marker is opened, not just the first.
            foreach (MarkerComponent marker in Singleton<Markers2>.Instance.markers) {
                Debug.Log(String.Format("Marker ID {0} Guid {1} Guid To Search {2}", marker.data.Id, marker.data.GUID, markerID));
                if (marker.data.GUID.ToString() == markerID) { 
                    Singleton<GUIMarkers>.Instance.OpenMarkersAndPanels(marker, true, false);
                    markerWithIdExists = true;
                }
            }

            if (!markerWithIdExists)
            {
                WorkLog.Result = WorkResult.Failed;
                WorkLog.ErrorMessage = " can't find marker with id: " + markerID;
            }
        }

        private void InstanceOnMarkersAdded(List<MarkerComponent> markerComponents)
        {
            markersLoaded = true;
            Singleton<Markers2>.Instance.OnMarkersAdded -= InstanceOnMarkersAdded;
        }
    }
}
