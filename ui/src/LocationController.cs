/*
 * Debug helper that, when TurnOnForDebug is set, moves a marker to the device's GPS position
 * relative to the open scene. When a scene loads, it reads the scene's site location and project
 * shift into sceneCenterLocation, then asks LocationService to start tracking. The start callback
 * sets trackingIsActive and shows the marker, and Update and OnGUI check that flag every frame.
 * Closing a scene clears the flag.
 */
using iGUI;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class LocationController : MonoBehaviour
{
    public bool TurnOnForDebug;

    bool trackingIsActive;

    public GameObject LocationMarker;
    /// <summary>
    /// Holds latitude 0 and longitude 0 until a scene with a definition loads.
    /// GetSceneCenterLocation keeps the previous value when no scene is open or no definition is
    /// returned.
    /// </summary>
    LocationPosition sceneCenterLocation = new LocationPosition(0, 0, 0);   

	void Start ()
	{
        // Without the flag no scene events are subscribed, so this component never starts
        // tracking.
        if (!TurnOnForDebug)
            return;

        aux.Singleton<SceneLoader>.Instance.SceneLoaded += OnSceneLoaded;
        aux.Singleton<SceneLoader>.Instance.SceneClosed += SceneClosed;
	}

    void SceneClosed(string sceneName)
    {
        trackingIsActive = false;
    }

    void OnSceneLoaded(string sceneName)
	{
        GetSceneCenterLocation();
        // The center must be read before tracking starts, because the callback lets Update begin
        // using it at once.
        aux.Singleton<LocationService>.Instance.StartTrackingLocation(OnTrackingLocationStarted);
    }

    void GetSceneCenterLocation()
    {
        if (SceneBuilder2.Instance == null || !SceneBuilder2.Instance.IsOpened)
        {
            return;
        }
        var def = SceneBuilder2.Instance.GetSceneDef();
        if(def == null)
        {
            return;
        }

        var siteLocation = def.environment.siteLocation;
        var shiftLocation = def.project_location;

        sceneCenterLocation = new LocationPosition(siteLocation, shiftLocation);
    }

    void OnTrackingLocationStarted(bool result)
    {
        if (!TurnOnForDebug)
            return;

        trackingIsActive = result;
        if (result)
        {
            LocationMarker.SetActive(true);            
        }
    }

    void Update()
    {
        if (trackingIsActive && SceneBuilder2.Instance != null && SceneBuilder2.Instance.IsOpened)
        {
            // The service fills only x and z, so the marker is always placed at height 0.
            LocationMarker.transform.position = aux.Singleton<LocationService>.Instance.GetDeviceLocationOnScene(sceneCenterLocation);
        }            
    }

    void OnGUI()
    {
         if (!trackingIsActive)
             return;

        Vector2 center = new Vector2(Screen.width, Screen.height) / 2;
        Vector3 pos = aux.Singleton<LocationService>.Instance.GetDeviceLocationOnScene(sceneCenterLocation);
        GUI.Label(new Rect(center.x, center.y, 100, 20), "X: " + pos.x );		
		GUI.Label(new Rect(center.x, center.y + 30, 100, 20), "z: " + pos.z );

        GUI.Label(new Rect(center.x, center.y + 60, 250, 20), "sceneCenterLocation lat: " + sceneCenterLocation.Latitude);
        GUI.Label(new Rect(center.x, center.y + 90, 250, 20), "sceneCenterLocation long: " + sceneCenterLocation.Longtitude);
        GUI.Label(new Rect(center.x, center.y + 120, 250, 20), "sceneCenterLocation alt: " + sceneCenterLocation.Altitude);
        GUI.Label(new Rect(center.x, center.y + 150, 250, 20), "sceneCenterLocation angle: " + sceneCenterLocation.Angle);
    }
}
