/*
 * Holds a geographic position (latitude, longitude and altitude) plus an angle and, for scene
 * sites, the project's shift from the site center. Every constructor goes through
 * InitLocationPosition, which also resets Angle to 0.
 */
using UnityEngine;

public class LocationPosition
{
    public  double Latitude { get; private set; }
    public double Longtitude { get; private set; }
    public double Altitude { get; private set; }
    public Vector3 shiftFromCenter = Vector3.zero;
    public double Angle { get; private set; }
    public double ShiftAngle { get; private set; }

    public LocationPosition(LocationInfo location)
    {
        InitLocationPosition(location.latitude, location.longitude, location.altitude);
    }

    public LocationPosition(vim.SiteLocation location, vim.SProjectLocation locationShift)
    {        
        // A null site leaves every field at its default of 0.
        if (location == null)
        {
            DebugConsole.LogWarning("empty location");
            return;
        }

        InitLocationPosition(location.Latitude, location.Longitude, 0);
        // This is set after InitLocationPosition because that call resets Angle to 0.
        Angle = location.Angle;

        DebugConsole.LogWarning("GEO position lat: {0} lon: {1} alt: {2}", Latitude, Longtitude, Altitude);

        if (locationShift == null)
            return;

        // East-west goes to x, north-south to y and elevation to z, each narrowed from double to
        // float.
        shiftFromCenter.x = (float)locationShift.EastWest;
        shiftFromCenter.y = (float)locationShift.NorthSouth;
        shiftFromCenter.z = (float)locationShift.Elevation;
        ShiftAngle = locationShift.Angle;

        DebugConsole.LogWarning("shiftFromCenter x: {0} y: {1} z: {2} Angle : {3}", shiftFromCenter.x, shiftFromCenter.y, shiftFromCenter.z, ShiftAngle);
    }

    public LocationPosition(double latitude, double longtitude)
    {
        InitLocationPosition(latitude, longtitude, 0);
    }

    public LocationPosition(double latitude, double longtitude, double altitude)
    {
        InitLocationPosition(latitude, longtitude, altitude);        
    }

    void InitLocationPosition(double latitude, double longtitude, double altitude)
    {
        Latitude = latitude;
        Longtitude = longtitude;
        Altitude = altitude;

        Angle = 0;
    }
}
