/*
 * Wraps Unity's Input.location. StartTrackingLocation runs a coroutine that starts the service and
 * reports success through a callback. Update replaces the stored position every frame while the
 * service runs. GetDeviceLocationOnScene turns the difference between a scene center and that
 * position into scene coordinates, scaled by the scene's bounding box. The stored location is set
 * only after a successful start, so position queries belong after the callback reports true.
 */
using System;
using System.Collections;
using UnityEngine;
using vim;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;

public class LocationService : MonoBehaviour
{
    /// <summary>
    /// Null until StartTracking succeeds. After that, Update rewrites it on each frame the service
    /// is running.
    /// </summary>
    LocationPosition location;

    public void StartTrackingLocation(Action<bool> onTrackingStarted)
    {
        print("StartTrackingLocation");
		StartCoroutine (StartTracking(onTrackingStarted));
    }

    public void EndTrackingLocation()
    {
        print("EndTrackingLocation");
        if (Input.location.status == LocationServiceStatus.Running)
            Input.location.Stop();
    }

    public Vector3 GetDeviceLocationOnScene(LocationPosition sceneCenterLocation)
    {
        Vector3 deviceLocation = new Vector3();        

        Vector3 sceneSize = GetSceneSize();
		
		// The scale is bounding-box size per 360 degrees. For example, a box 720 along x and 360
		// along y gives yardsLat 1 and yardsLong 2. With center longitude 10 and device longitude
		// 9, z = (10 - 9) * 1 = 1. With center latitude 50 and device latitude 49.5, x = 0.5 * 2 =
		// 1.
		double yardsLat = sceneSize.y / 360;
		double yardsLong = sceneSize.x / 360;

        Vector3 sceneLocation = new Vector3();
		
		double zPos = (sceneCenterLocation.Longtitude - location.Longtitude) * yardsLat + sceneLocation.z;
        double xPos = (sceneCenterLocation.Latitude - location.Latitude) * yardsLong + sceneLocation.x;

        deviceLocation.x = (float)xPos;
        deviceLocation.z = (float)zPos;

        return deviceLocation;
    }

    /// <summary>
    /// Returns the extent of the box from GetBvhObjects. It returns zero when no scene is open or
    /// no objects are returned, which puts every computed position at the origin.
    /// </summary>
    Vector3 GetSceneSize()
    {
        if (SceneBuilder2.Instance == null || !SceneBuilder2.Instance.IsOpened)
        {
            return Vector3.zero;
        }

        var bvh = SceneBuilder2.Instance.GetBvhObjects();
        if(bvh == null)
        {
            return Vector3.zero;
        }

        Vector3 minAABB = bvh.m_bvhAabbMin;
        Vector3 maxAABB = bvh.m_bvhAabbMax;

        return maxAABB - minAABB;
    }

    IEnumerator StartTracking(Action<bool> onTrackingStarted)
    {
        if (!Input.location.isEnabledByUser)
        {
            if (onTrackingStarted != null)
                onTrackingStarted(false);
            yield break;
        }

        // Requests 1 metre accuracy and a 1 metre update distance.
        Input.location.Start(1, 1);

        // Polls once per second, for up to 20 seconds, while the service is still initializing.
        int maxWait = 20;
        while (Input.location.status == LocationServiceStatus.Initializing && maxWait > 0)
        {
            yield return new WaitForSeconds(1);
            maxWait--;
        }

        // A counter that has run down to zero is reported through the callback as a timeout with
        // false.
        if (maxWait < 1)
        {   
            print("Timed out");
            if (onTrackingStarted != null)
                onTrackingStarted(false);
            yield break;
        }

        if (Input.location.status == LocationServiceStatus.Failed)
        {
            print("Unable to determine device location");
            if (onTrackingStarted != null)
                onTrackingStarted(false);
            yield break;
        }
        else
        {
            // The first position is stored before the callback fires, so a caller reacting to true
            // can query it right away.
            location = new LocationPosition(Input.location.lastData);
            if (onTrackingStarted != null)
                onTrackingStarted(true);
        }
    }

    void Update()
    {
        if (Input.location.status != LocationServiceStatus.Running)
        {   
            return;
        }

        location = new LocationPosition(Input.location.lastData);
    }
  
    void OnGUI()
    {
        if (Input.location.status != LocationServiceStatus.Running)
            return;

        Vector2 center = new Vector2(Screen.width / 2, Screen.height / 2);

        Vector3 size = GetSceneSize();
       
        GUI.Label(new Rect(center.x, center.y - 150, 200, 20), "sceneSize z: " + size.z);
        GUI.Label(new Rect(center.x, center.y - 120, 200, 20), "sceneSize x: " + size.x);
        GUI.Label(new Rect(center.x, center.y - 90, 200, 20), "sceneSize y: " + size.y);
  

        GUI.Label(new Rect(center.x, center.y - 60, 200, 20), "Lat: " + location.Latitude);
        GUI.Label(new Rect(center.x, center.y - 30, 200, 20), "Long: " + location.Longtitude);        
    }
}
