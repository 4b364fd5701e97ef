/*
 * Plain data holder for a marker placed on a sheet. It stores the sheet, the marker position and
 * the view center and zoom on it, a port id with a position, and a 3D position and forward
 * direction.
 */
using UnityEngine;
using static ralveto.Project;

public class SheetMarkerData {
    public Sheet sheetDoc;
    public Vector2 markerPosSheet;
    public Vector2 viewCenter;
    public float viewZoom;
    public bool mapsOn3D;

    public string portId;
    public Vector2 markerPosPort;

    public Vector3 position3d;
    public Vector3 forward3d;
}
