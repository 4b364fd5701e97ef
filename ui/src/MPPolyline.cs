/*
 * Models a polygon shape whose vertex array is the single source for a Polygon object that
 * supplies edges, containment tests and bounds. SetPosition swaps in a new array and rebuilds the
 * polygon; Move, vertex dragging and snapshot restore all go through it, and OnBeforeRender may
 * reverse the order to fix the winding. DrawSelection lays out pooled GUI lines for the edges plus
 * an optional snap marker, and ToggleHandlesVisible spawns one drag handle per vertex whose index
 * GetHandle reports and DragHandle uses to move that vertex.
 */
using System.Collections.Generic;
using System.Linq;
using aux.MarkupHelper;
using iGUI;
using markup;
using UnityEngine;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

public class MPPolyline : MarkupShape
{
    public class PositionData : IPositionData
    {
        public Vector2[] vertices;

        public PositionData(Vector2[] pvertices)
        {
            // Copies element by element, so the snapshot does not share storage with the live
            // shape.
            vertices = new Vector2[pvertices.Length];
            for (int i = 0; i < pvertices.Length; i++)
            {
                vertices[i] = pvertices[i];
            }
        }
    }
    
    /// <summary>
    /// Pooled GUI lines for the outline, one per drawn edge; DrawSelection keeps their count in
    /// step with the edge count.
    /// </summary>
    public List<iGUIPanel> spawnedLines = new List<iGUIPanel>();
    /// <summary>
    /// One handle per polygon vertex, in the same order, so a handle's index is also a vertex
    /// index.
    /// </summary>
    public List<MarkupHandle> spawnedHandles = new List<MarkupHandle>();
    
    public MPPolyline(MarkupManager.AuxData data) : base(data)
    {
        snappingPrefab = data.snapPrefab;
    }

    public Vector2 position;
    public Vector2 size;
    public Polygon polygon;

    private Vector2[] vertices;
    
    
    protected override IPositionData GetCurrentPositionData()
    {
        return new PositionData(this.vertices);
    }

    public override void SetPositionFromData(IPositionData pData)
    {
        PositionData data = pData as PositionData;
        if (data != null)
        {
            // ToArray hands SetPosition a copy, leaving the snapshot array untouched by later
            // drags.
            SetPosition(data.vertices.ToArray());
        }
    }

    public void SetPosition(Vector2[] vertices)
    {
        renderShapeChanged = true;
        // The array is kept, not copied, so Move and DragHandle change it and then pass the same
        // array back here.
        this.vertices = vertices;
        polygon = new Polygon(vertices);
    }

    public override void OnBeforeRender()
    {
        // Reads polygon without a null check, so SetPosition must have run with at least one edge.
        var edge = polygon.edges[0].p2 - polygon.edges[0].p1;
        // Turns the first edge 90 degrees; an edge of (1,0) gives (0,-1).
        Vector2 vectorToInside = new Vector2(edge.y, -edge.x);
        // A point 0.001 past the middle of the first edge on that side is tested; if it is
        // outside, the vertex order is reversed so that side becomes the inside.
        if (!polygon.IsPointInside(polygon.edges[0].GetMiddle() + vectorToInside.normalized * 0.001f))
        {
            SetPosition(vertices.Reverse().ToArray());
        }
    }

    /// <summary>
    /// statistics action event bind.
    /// </summary>
    public override StatActionType StatisticsEvent
    {
        get { return StatActionType.MarkupPolyline; }
    }

    protected override string SavePropsKey { get { return "polyline"; } }


    #region LastEdgeOptions
    
    /// <summary>
    /// When false, DrawSelection leaves out the final entry of polygon.edges.
    /// </summary>
    private bool drawLastEdge = true;
    /// <summary>
    /// When true, DrawSelection shows a marker at the first vertex.
    /// </summary>
    private bool drawSnap = false;
    private iGUIPanel snappingPrefab;
    private iGUIPanel spawnedSnap;

    public void ToggleDrawLastEdge(bool drawLastEdge)
    {
        // Both toggles return early on an unchanged value and otherwise mark the selection for
        // redraw.
        if (this.drawLastEdge == drawLastEdge) return;
        this.drawLastEdge = drawLastEdge;
        _selectionChanged = true;
    }

    public void ToggleDrawSnapAroundStartPoint(bool drawSnap)
    {
        if (this.drawSnap == drawSnap) return;
        this.drawSnap = drawSnap;
        _selectionChanged = true;
        if (!drawSnap && spawnedSnap != null)
        {
            RecycleLine(ref spawnedSnap);
        }
    }
    #endregion
    
    
    public override Vector2 GetMassCenter()
    {
        return Math2d.GetMassCenter(this.vertices);
    }


    public override void DrawSelection()
    {

        if (!_selectionChanged)
            return;
        _selectionChanged = false;


        // For example 5 edges with drawLastEdge off gives 4 lines.
        var edgesToFillAndBuild = drawLastEdge?polygon.edges.Length:polygon.edges.Length - 1;
        var edgesToFillAndBuildData = new Edge[edgesToFillAndBuild];
        for (int i = 0; i < edgesToFillAndBuild; i++)
        {
            edgesToFillAndBuildData[i] = polygon.edges[i];
        }

        // On any change in count all lines are recycled and respawned, not adjusted one by one.
        if (spawnedLines.Count != edgesToFillAndBuild)
        {
            foreach (var line in spawnedLines)
            {
                ObjectPoolExtensions.Recycle(line);
            }
            spawnedLines.Clear();
            
            for (var i = 0; i < edgesToFillAndBuild; i++)
            {
                var line = linePrefab.Spawn(containerTransform);
                spawnedLines.Add(line);
            }

            refreshRect = true;
        }

        if (drawSnap && spawnedSnap == null)
        {
            spawnedSnap = snappingPrefab.Spawn(containerTransform);
        }
        else if (!drawSnap && spawnedSnap != null)
        {
            RecycleLine(ref spawnedSnap);
        }

        // Place the marker on the first vertex of the polygon.
        if (drawSnap  && polygon != null && polygon.vertices.Length > 0)
        {
            spawnedSnap.setPosition(relative2gui(polygon.vertices[0]));
        }
        
        PositionLines(edgesToFillAndBuildData, spawnedLines);

        if (isHandlesVisible)
        {
            RedrawSelectionHandles();
        }
    }

    public override void Move(Vector2 offset)
    {
        Math2d.ShiftVertices(vertices, offset);
        // SetPosition rebuilds the polygon from the shifted vertices.
        SetPosition(vertices);
    }
    
    public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
    {
        // The handle is a vertex index; -1 from a missed hit, or any value out of range, does
        // nothing.
        if(handle < 0 || handle >= vertices.Length)
            return;
        Vector2 offset = p2 - p1;
        vertices[handle] += offset;
        SetPosition(vertices);
    }

    public override void ToggleHandlesVisible(bool select)
    {
        // Returns early when visibility is unchanged, so handles are not respawned twice.
        if (isHandlesVisible == select) return;
        isHandlesVisible = select;

        if (select)
        {
            // Handles are respawned only when their count no longer matches the vertex count, for
            // example after a change in the number of vertices.
            if (spawnedHandles.Count != polygon.vertices.Length)
            {
                ClearHandles();
            
                for (var i = 0; i < polygon.vertices.Length; i++)
                {
                    spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
                }
            }
            RedrawSelectionHandles();
        }
        else
        {
            ClearHandles();
        }

        refreshRect = true;
    }

    private void RedrawSelectionHandles()
    {
        // Assumes spawnedHandles has at least one entry per vertex, as ToggleHandlesVisible
        // arranges.
        for (var i = 0; i < polygon.vertices.Length; i++)
        {
            var p = polygon.vertices[i];
            var h = spawnedHandles[i];
            h.setPosition(relative2gui(p));
        }
    }

    
    
    public override HandleData GetHandle(Vector2 pos)
    {
        bool result = false;
        CursorManager.CURSOR cursor = CursorManager.CURSOR.eNONE;

        // Handle hits are checked before the body, so a handle on an edge wins over a move.
        int handle = GetHandle(spawnedHandles, pos, out var pos2);

        if (handle >= 0)
            cursor = CursorManager.CURSOR.eDRAG;

        MarkupHandle markupHandle = null;
        if (handle >= 0)
        {
            markupHandle = spawnedHandles[handle];
            result = true;
        }
        else if (IsClicked(pos))
        {
            cursor = CursorManager.CURSOR.eMOVE;
            result = true;
        }

        return new HandleData(result, handle, cursor, markupHandle, pos2);
    }

    public override bool IsClicked(Vector2 pos)
    {
        // The interior only counts when the selection is shown or the fill is visible; edges
        // within lineThreshold always count.
        if (ShowSelection || opacity > 0f)
        {
            if (polygon.IsPointInside(pos)) return true;
        }

        for (var i = 0; i < polygon.edges.Length; i++)
        {
            if (Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold))
                return true;
        }

        return false;
    }

    private void ClearHandles()
    {
        foreach (var handle in spawnedHandles)
        {
            ObjectPoolExtensions.Recycle(handle);
        }

        spawnedHandles.Clear();
    }

    public override void ReleaseSelection()
    {
        base.ReleaseSelection();

        ClearHandles();
        RecycleLines(spawnedLines);
        RecycleLine(ref spawnedSnap);
    }

    public override Rect GetBounds()
    {
        return Math2d.CalculateAABB(polygon.vertices);
    }

    public override Markup Convert2Vim()
    {
        MarkupArrow arrow = null;
        var stroke = GetVimStroke();
        // Unlike the pen, a polygon exports its fill as well as its stroke.
        var fill = GetVimFill();
        MarkupRect rect = null;
        MarkupText text = null;
        List<vim.Marker.Vector2> points = new List<vim.Marker.Vector2>();

        for (var i = 0; i < polygon.vertices.Length; i++)
        {
            points.Add(new vim.Marker.Vector2()
            {
                x = polygon.vertices[i].x,
                y = polygon.vertices[i].y
            });
        }


        return new Markup(MarkupType.Polyline, rect, fill, stroke, text, arrow, points);
    }

    public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
    {
        data.markupType = VectorDocumentProcessor.EMarkupType.Poly;
        data.fillColor = FillColorBGRA();

        FillStrokeData(ref data);

        // Vertices are flattened as x,y pairs; 4 vertices give 8 floats.
        data.points = new float[2 * polygon.vertices.Length];
        for (var i = 0; i < polygon.vertices.Length; i++)
        {
            data.points[2 * i] = polygon.vertices[i].x;
            data.points[2 * i + 1] = polygon.vertices[i].y;
        }
    }

    public override IInspector CallInspector(MarkupManager manager)
    {
        var form = manager.polylineInspector;
        // The polygon shares the rectangle inspector model, not one of its own.
        form.Show(new MPRectInspectorModel(this, manager));
        return form;
    }
}
