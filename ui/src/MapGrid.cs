/*
 * Draws the scene's grid lines in 3D and keeps name labels near their ends on screen. Create reads
 * the grid definitions, builds one two-vertex line mesh per grid under a shared container, and
 * reserves two label slots per grid: index 2j for the start and 2j+1 for the end. PositionLabels
 * projects each line's ends to UI space and clamps or clips them to a margin rectangle; it then
 * spawns pooled labels or recycles them. Clear destroys the lines and returns every label. The
 * labels list must stay twice the length of gridData.
 */
using UnityEngine;
using aux;
using System.Collections.Generic;
using iGUI;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;

public partial class MapGrid : MonoBehaviour
{
    private GameObject gridContainerObj;
    private Transform gridContainer;
    private Camera MainCamera;
    private iGUIMinimap guiMinimap;

    [SerializeField]
    private iGUIElement container;
    [SerializeField] 
    private iGUILabel labelPrefab;

    /// <summary>
    /// These are orthographic sizes, where smaller means closer. MaxZoom 30 is fully zoomed in, and
    /// MinZoom 180 is the size above which grid labels are hidden.
    /// </summary>
    private float MaxZoom = 30.0f;
    private float MinZoom = 180.0f;

    private int MinLabelSize = 10;
    private int MaxLabelSize = 15;

    private List<GridDef> gridData;
    private List<iGUILabel> labels = new List<iGUILabel>();
    private List<GameObject> lines = new List<GameObject>();
    private Vector2 containerOffset;

    /// <summary>
    /// Rebuilt on each PositionLabels call. The bordered rect is the inset area labels are kept
    /// inside; the unbordered one is the full usable screen.
    /// </summary>
    private Rect areaRectBorders = new Rect();
    private Rect areaRectNoBorders = new Rect();
    /// <summary>
    /// Cleared and refilled for each grid line whose ends are not both inside the bordered rect.
    /// </summary>
    private List<Vector2> intersections = new List<Vector2>();

    private void Awake()
    {
        guiMinimap = Singleton<iGUIMinimap>.Instance;
        MainCamera = UnityHelpers.Camera3d;
        gridContainerObj = new GameObject("Grid container");
        gridContainer = gridContainerObj.transform;

        if (labelPrefab != null)
        {
            // Pre-creates a pool of ten labels for Spawn to draw from.
            labelPrefab.CreatePool( 10 );
        }
        // The grid stays hidden until Create finds grid definitions.
        ToggleVisible(false);
    }

    private void ToggleVisible(bool visible)
    {
        gridContainerObj.SetActive(visible);
        guiMinimap.gridLabelsContainer.setEnabled(visible);
    }

    public void Clear()
    {
        foreach (var line in lines)
        {
            GameObject.Destroy(line);
        }
        lines.Clear();
        // Every spawned label goes back to the pool before the slot list is emptied, so no label
        // stays on screen without a slot.
        labelPrefab.RecycleAll( true );
        labels.Clear();

        gridData = null;
        ToggleVisible(false);
    }

    public void Create()
    {
        Clear();
        // Without a scene builder or with no grids, the grid stays cleared and hidden.
        // PositionLabels then returns early because gridData is null.
        if (SceneBuilder2.Instance == null)
            return;

        var scene = SceneBuilder2.Instance.GetSceneDef();
        gridData = scene.grids;
        if (gridData == null)
            return;

        for (int i = 0; i < gridData.Count; i++)
        {
            var gridDef = gridData[i];
            
            // These slots stay null until PositionLabels spawns labels into them.
            labels.Add( null );
            labels.Add( null );

            var lineObj = this.CreateLine
                ( 
                    new Vector2(gridDef.start.x, gridDef.start.z), 
                    new Vector2(gridDef.dir.x, gridDef.dir.z), 
                    gridDef.length 
                );

            // The mesh vertices already hold the grid's x and z, so a zero local position places
            // the line exactly. SetHeight can then raise every line at once by moving the
            // container.
            lineObj.transform.parent = gridContainer;
            lineObj.transform.localPosition = Vector3.zero;
            lines.Add( lineObj );
        }

        ToggleVisible(true);
    }

    public void SetHeight(float h)
    {
        gridContainer.position = new Vector3(gridContainer.position.x, h, gridContainer.position.z);
    }

    private bool RecycleLabel(int i)
    {
        if (labels[i] != null)
        {
            labels[i].Recycle(true);
            labels[i] = null;
            return true;
        }
        return false;
    }

    private bool SpawnLabelIfNull(int i)
    {
        if (labels[i] == null)
        {
            var newLabel = labelPrefab.Spawn(guiMinimap.gridLabelsContainer.transform);
            // Slots 2j and 2j+1 both map back to grid j; for example, slot 5 gives floor(2.5) = 2.
            newLabel.label.text = gridData[Mathf.FloorToInt(i / 2.0f)].name;
            newLabel.labelColor = Color.green;
            labels[i] = newLabel;                
            return true;
        }
        return false;
    }

    public void PositionLabels()
    {
        if (gridData == null)
            return;
        containerOffset = container.getAbsoluteRectNonScaled().position;

        // When the right panel is open, the usable width loses 256 units on the right.
        float spacingOnTheRight = guiMinimap.IsRightPanelOpen() ? 256 : 0;

        float xOffset = 10.0f;
        float yOffset = 15.0f;
        // Example with a 1920-wide UI and the panel open: the bordered width is 1920 - 20 - 256 =
        // 1644, starting at x 10. The height also drops by 48, by twice the vertical inset, and by
        // the container's y offset.
        areaRectBorders    = new Rect(xOffset, yOffset, UnityHelpers.ui3ScreenWidth - 2 * xOffset - spacingOnTheRight,  UnityHelpers.ui3ScreenHeight - 48 - 2 * yOffset - containerOffset.y);
        areaRectNoBorders  = new Rect(0,    0,    UnityHelpers.ui3ScreenWidth - spacingOnTheRight,  UnityHelpers.ui3ScreenHeight - 48);

        var updateFlag = false;

        // Past MinZoom, or with the grid toggled off, every label is recycled; updateFlag records
        // whether any existed.
        if (MainCamera.orthographicSize > MinZoom || !guiMinimap.IsGridEnabled())
        {
            for (int i = 0; i < labels.Count; i++)
            {
                updateFlag |= RecycleLabel(i);
            }
        }
        else
        {
            // Font size shrinks as the view zooms out. Size 30 gives 15; size 105 gives t = 0.5
            // and Lerp 12.5, cast down to 12; size 180 gives 10.
            float t = Mathf.Clamp01((MainCamera.orthographicSize - MaxZoom) / (MinZoom - MaxZoom));
            int fontSize = (int)Mathf.Lerp(MaxLabelSize, MinLabelSize, t);
            // The end offset grows with the square root of the font size, about 3.46 at size 12.
            float scalarOffset = Mathf.Sqrt(fontSize);

            float kffSide = -0.5f;
            float kffPpdcular = 0.6f;

            for (int j = 0; j < gridData.Count; j++)
            {
                var gridDef = gridData[j];

                var labelPos = gridDef.start.toUnity2();
                var labelDir = gridDef.dir.toUnity2().normalized;

                // The line direction's world x and z become screen x and y, and left points back
                // along the line.
                var left = -new Vector3(labelDir.x, labelDir.z, 0);

                var linePosA = labelPos + new Vector3(0, gridContainer.position.y, 0);
                var linePosB = labelPos + labelDir * gridDef.length + new Vector3(0, gridContainer.position.y, 0);

                // A 90-degree turn of left, flipped so its y is never negative. It lifts both
                // labels upward in screen space by 0.6 times the font size, which is 7.2 units at
                // size 12.
                var perpendicular = new Vector3(left.y, -left.x, 0);
                if (perpendicular.y < 0)
                {
                    perpendicular = -perpendicular;
                }

                // The start label is pushed back past the line's start, and the end label forward
                // past its end, each by half the square-root offset. This keeps the text off the
                // line's endpoints.
                var screenPosALeft      = MainCamera.WorldToScreenPoint(linePosA) - kffSide * scalarOffset * left + fontSize * kffPpdcular * perpendicular;
                var screenPosAUILeft    = UnityHelpers.AdoptCameraToUI( screenPosALeft );

                var screenPosBLeft      = MainCamera.WorldToScreenPoint(linePosB) + kffSide * scalarOffset * left + fontSize * kffPpdcular * perpendicular;
                var screenPosBUILeft    = UnityHelpers.AdoptCameraToUI( screenPosBLeft );

                // An end already on screen is clamped into the bordered rect, pulling edge labels
                // inside the margin. Ends off screen are left for the edge-crossing tests below.
                if (areaRectNoBorders.Contains(screenPosAUILeft))
                {
                    screenPosAUILeft.x = Mathf.Min(screenPosAUILeft.x, areaRectBorders.xMax);
                    screenPosAUILeft.x = Mathf.Max(screenPosAUILeft.x, areaRectBorders.xMin);

                    screenPosAUILeft.y = Mathf.Min(screenPosAUILeft.y, areaRectBorders.yMax);
                    screenPosAUILeft.y = Mathf.Max(screenPosAUILeft.y, areaRectBorders.yMin);
                }

                if (areaRectNoBorders.Contains(screenPosBUILeft))
                {
                    screenPosBUILeft.x = Mathf.Min(screenPosBUILeft.x, areaRectBorders.xMax);
                    screenPosBUILeft.x = Mathf.Max(screenPosBUILeft.x, areaRectBorders.xMin);

                    screenPosBUILeft.y = Mathf.Min(screenPosBUILeft.y, areaRectBorders.yMax);
                    screenPosBUILeft.y = Mathf.Max(screenPosBUILeft.y, areaRectBorders.yMin);
                }

                // Evaluated after clamping; these decide which ends get a label at their own
                // position.
                bool leftASpawn = areaRectBorders.Contains(screenPosAUILeft);
                bool leftBSpawn = areaRectBorders.Contains(screenPosBUILeft);
                bool drawSmth = leftASpawn || leftBSpawn;

                if (leftASpawn && leftBSpawn)
                {
                    updateFlag |= DrawLabel(screenPosAUILeft, fontSize, 2 * j);
                    updateFlag |= DrawLabel(screenPosBUILeft, fontSize, 2 * j + 1);
                }
                else
                {
                    intersections.Clear();
                    Vector2 intersection;
                    // Tests the segment between the two ends against the rect's left, yMin, right
                    // and yMax edges, collecting each crossing point Intersection reports.
                    if (Intersection(new Vector2(areaRectBorders.xMin, areaRectBorders.yMin), new Vector2(areaRectBorders.xMin, areaRectBorders.yMax), screenPosAUILeft, screenPosBUILeft, out intersection))
                        intersections.Add(intersection);
                    if (Intersection(new Vector2(areaRectBorders.xMin, areaRectBorders.yMin), new Vector2(areaRectBorders.xMax, areaRectBorders.yMin), screenPosAUILeft, screenPosBUILeft, out intersection))
                        intersections.Add(intersection);
                    if (Intersection(new Vector2(areaRectBorders.xMax, areaRectBorders.yMin), new Vector2(areaRectBorders.xMax, areaRectBorders.yMax), screenPosAUILeft, screenPosBUILeft, out intersection))
                        intersections.Add(intersection);
                    if (Intersection(new Vector2(areaRectBorders.xMin, areaRectBorders.yMax), new Vector2(areaRectBorders.xMax, areaRectBorders.yMax), screenPosAUILeft, screenPosBUILeft, out intersection))
                        intersections.Add(intersection);
                    if (intersections.Count != 0)
                    {
                        // One crossing with one end inside: the outside end's label is placed at
                        // the crossing point on the rect edge.
                        if (intersections.Count == 1)
                        {
                            if (leftASpawn || leftBSpawn)
                            {
                                if (leftASpawn == false)
                                {
                                    drawSmth = true;
                                    updateFlag |= DrawLabel(intersections[0], fontSize, 2 * j);
                                    updateFlag |= DrawLabel(screenPosBUILeft, fontSize, 2 * j + 1);
                                }
                                else if (!leftBSpawn)
                                {
                                    drawSmth = true;
                                    updateFlag |= DrawLabel(screenPosAUILeft, fontSize, 2 * j);
                                    updateFlag |= DrawLabel(intersections[0], fontSize, 2 * j + 1);
                                }
                            }
                        }
                        else if (intersections.Count == 2)
                        {
                            // Two crossings with both ends outside mean the line passes through
                            // the area, so labels go at both crossings.
                            if (!leftASpawn && !leftBSpawn)
                            {
                                drawSmth = true;
                                updateFlag |= DrawLabel(intersections[0], fontSize, 2 * j);
                                updateFlag |= DrawLabel(intersections[1], fontSize, 2 * j + 1);
                            }
                        }
                    }
                }

                // When neither end is inside and no crossing case placed a label, both slots for
                // this grid are recycled.
                if (!drawSmth)
                {
                    updateFlag |= RecycleLabel(2 * j + 0);
                    updateFlag |= RecycleLabel(2 * j + 1);
                }
            }
        }

        // The container rect is refreshed only when a label was spawned or recycled, not when
        // labels merely move.
        if (updateFlag)
        {
            guiMinimap.gridLabelsContainer.refreshRect();
        }
    }

    private bool DrawLabel( Vector3 screenPos, int fontSize, int indx )
    {
        // Mirrors y within the UI height (for example, 100 on a 1080-high UI becomes 980), then
        // the position is made relative to the container.
        screenPos.y = UnityHelpers.ui3ScreenHeight - screenPos.y;

        var updateFlag = false;
        updateFlag |= SpawnLabelIfNull(indx);
        labels[indx].setPosition(screenPos - (Vector3)containerOffset);
        labels[indx].style.fontSize = fontSize;
        return updateFlag;
    }

    private GameObject CreateLine( Vector2 pos, Vector2 dir, float length )
    {
        var line = new GameObject( "line" );
        var renderer = line.AddComponent<MeshRenderer>();
        // Each line gets its own material instance, colored green like the labels.
        renderer.material = new Material(Shader.Find("Custom/SolidColor"));
        renderer.material.color = Color.green;
        var meshFilter = line.AddComponent<MeshFilter>();
        var mesh = new Mesh();
        meshFilter.mesh = mesh;

        var a = pos;
        // The direction is normalized, so the line spans exactly length world units whatever the
        // magnitude of dir.
        var b = pos + dir.normalized * length;
        mesh.vertices = new []{new Vector3(a.x, 0, a.y), new Vector3(b.x, 0, b.y)};
        // The index pair 0-1 with Lines topology draws one segment; RecalculateBounds fits the
        // bounds to the new vertices.
        mesh.SetIndices(new []{0, 1}, MeshTopology.Lines, 0);
        mesh.RecalculateBounds();

        return line;
    }
}
