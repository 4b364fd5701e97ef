/*
 * Models a freehand pen stroke as a growing list of points and keeps an axis-aligned bounding box
 * of them in four float fields that all hit-testing, selection drawing and bounds use. While
 * drawing, AddVertex and ReplaceLastVertex append or adjust points and place short GUI line
 * segments for the newest part of the stroke. SetPosition replaces the whole list and rebuilds the
 * box from scratch, and Move and snapshot restore both go through it. For saving and rendering,
 * the points are copied out as marker points or as a flat x,y float array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux.MarkupHelper;
using iGUI;
using markup;
using UnityEngine;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;


public class MPPen : MarkupShape
{
    public class PositionData : IPositionData
    {
        /// <summary>
        /// Holds its own copy of the points, filled by the constructor, so later edits to the live
        /// shape do not change a stored snapshot.
        /// </summary>
        public List<Vector2> vertices;

        public PositionData(List<Vector2> pvertices)
        {
            vertices = new List<Vector2>(pvertices.Count);

            vertices.AddRange(pvertices);
        }
    }

    /// <summary>
    /// Stroke points in drawing order; the bounding-box fields below always describe these points
    /// after SetPosition.
    /// </summary>
    private List<Vector2> vertices = new List<Vector2>();

    /// <summary>
    /// Four pooled GUI lines that outline the bounding box while the shape is selected.
    /// </summary>
    public List<iGUIPanel> spawnedRectLines = new List<iGUIPanel>();

    /// <summary>
    /// Pooled GUI lines that show the stroke while it is being drawn; at most 31 are kept and
    /// reused.
    /// </summary>
    public List<iGUIPanel> spawnedLines = new List<iGUIPanel>();

    private bool _buildCreationLinesOnAddVertex;

    /// <summary>
    /// The bounds start inverted (min at +infinity, max at -infinity) so the first vertex passed to
    /// AddVertexToAABB sets all four.
    /// </summary>
    private float xMin = float.PositiveInfinity;

    private float yMin = float.PositiveInfinity;

    private float xMax = float.NegativeInfinity;

    private float yMax = float.NegativeInfinity;

    /// <summary>
    /// Last value of vertices.Count / NotifyPer seen by UpdateRenderData; for example 45 points
    /// with NotifyPer 20 gives 2.
    /// </summary>
    private int lastPointsCountDiv;
    private int NotifyPer = 20; 


    public MPPen(MarkupManager.AuxData data) : base(data)
    {
        // A new pen starts with stroke type Type1 and opacity None.
        eStrokeType = LineTypeEnum.Type1;
        eOpacity = OpacityTypeEnum.None;
    }

    public Vector2 position;
    public Vector2 size;
    public Polygon polygonAABB;

    /// <summary>
    /// statistics action event bind.
    /// </summary>
    public override StatActionType StatisticsEvent
    {
        get { return StatActionType.MarkupPen; }
    }

    protected override string SavePropsKey
    {
        get { return "pen2"; }
    }


    #region lines

    public bool buildCreationLinesOnAddVertex
    {
        get { return _buildCreationLinesOnAddVertex; }
        set
        {
            _buildCreationLinesOnAddVertex = value;
            // Switching creation lines off returns the drawing-time segments to the pool;
            // refreshRect is raised in both cases.
            if (!_buildCreationLinesOnAddVertex)
                RecycleLines(this.spawnedLines);
            refreshRect = true;
        }
    }

    public void AddVertex(Vector2 v)
    {
        //ignore double placement
        if (vertices.Any())
        {
            var last = vertices[vertices.Count - 1];
            if (Mathf.Approximately(last.x, v.x) && Mathf.Approximately(last.y, v.y))
            {
                return;
            }
        }

        // The box is widened before the point is stored, which rebuilds polygonAABB only if a
        // bound moved.
        AddVertexToAABB(v);
        renderShapeChanged = true;
        vertices.Add(v);

        if (buildCreationLinesOnAddVertex && vertices.Count > 1)
        {
            var maxLinesInCreation = 30;
            iGUIPanel line;
            // Once more than 30 lines exist, the oldest one is moved to the end and repositioned
            // instead of spawning another, so only the latest segments stay visible.
            if (spawnedLines.Count > maxLinesInCreation)
            {
                line = spawnedLines[0];
                spawnedLines.RemoveAt(0);
                spawnedLines.Add(line);
            }
            else
            {
                line = linePrefab.Spawn(containerTransform);
                spawnedLines.Add(line);
            }

            // The newest segment joins the previous point and the new one, converted from shape
            // coordinates to GUI coordinates.
            SetLinePosition(line, relative2gui(vertices[vertices.Count - 2]), relative2gui(vertices[vertices.Count - 1]));
            refreshRect = true;
        }
    }

    /// <summary>
    /// move on next frame drag case
    /// </summary>
    public void ReplaceLastVertex(Vector2 v)
    {
        // With an empty list nothing is replaced, yet the box below is still widened by v.
        if (vertices.Any())
            vertices[vertices.Count - 1] = v;

        // The box is only widened here, not recomputed from the remaining points.
        AddVertexToAABB(v);
        renderShapeChanged = true;

        if (buildCreationLinesOnAddVertex && vertices.Count > 1 && spawnedLines.Count > 0)
        {
            // The last creation line is the one drawn to the old last point, so it is moved to end
            // at the new one.
            SetLinePosition(spawnedLines[spawnedLines.Count - 1], 
                relative2gui(vertices[vertices.Count - 2]), 
                relative2gui(vertices[vertices.Count - 1]));
            refreshRect = true;
        }
    }
    #endregion

    #region AABB

    private void AddVertexToAABB(Vector2 v, bool createAABBPloygon = true)
    {
        // Set when any of the four bounds moves, on either axis, despite its name.
        bool xMinMaxChanged = false;
        if (v.x < xMin)
        {
            xMin = v.x;
            xMinMaxChanged = true;
        }

        if (v.y < yMin)
        {
            yMin = v.y;
            xMinMaxChanged = true;
        }

        if (v.x > xMax)
        {
            xMax = v.x;
            xMinMaxChanged = true;
        }

        if (v.y > yMax)
        {
            yMax = v.y;
            xMinMaxChanged = true;
        }

        if (xMinMaxChanged)
        {
            if (createAABBPloygon) CreateAABBPolygon();
        }
    }
    #endregion

    private void CreateAABBPolygon()
    {
        // Corners run min-min, min-max, max-max, max-min, so the polygon's edges trace the box
        // outline.
        Vector2[] newVerts = new Vector2[4];
        newVerts[0] = new Vector2(xMin, yMin);
        newVerts[1] = new Vector2(xMin, yMax);
        newVerts[2] = new Vector2(xMax, yMax);
        newVerts[3] = new Vector2(xMax, yMin);

        polygonAABB = new Polygon(newVerts);
    }

    protected override IPositionData GetCurrentPositionData()
    {
        return new PositionData(this.vertices);
    }

    public override void SetPositionFromData(IPositionData pData)
    {
        PositionData data = pData as PositionData;
        if (data != null)
        {
            // ToList gives SetPosition a fresh list, so the stored snapshot is never edited
            // through the shape.
            SetPosition(data.vertices.ToList());
        }
    }

    public void SetPosition(List<Vector2> vertices)
    {
        // Bounds are reset so the box can shrink to the new points instead of only growing.
        xMin = float.PositiveInfinity;
        yMin = float.PositiveInfinity;
        xMax = float.NegativeInfinity;
        yMax = float.NegativeInfinity;

        renderShapeChanged = true;
        // The list is kept, not copied. Later AddVertex or Move calls edit the caller's list; a
        // restored snapshot passes a copy.
        this.vertices = vertices;

        foreach (Vector2 vertice in vertices)
        {
            AddVertexToAABB(vertice, true);
        }
        // Builds the polygon even when no point moved a bound; for an empty list its corners are
        // the infinite starting values.
        CreateAABBPolygon();
    }

    public override Vector2 GetMassCenter()
    {
       
        return Math2d.GetMassCenter(vertices.ToArray());
    }


    public override void DrawSelection()
    {
        // Selection lines are only repositioned when another call has set _selectionChanged.
        if (!_selectionChanged)
            return;
        _selectionChanged = false;

        // The four outline lines are spawned once and reused until ReleaseSelection recycles them.
        if (!spawnedRectLines.Any())
        {
            for (var i = 0; i < 4; i++)
            {
                var line = linePrefab.Spawn(containerTransform);
                spawnedRectLines.Add(line);
            }

            refreshRect = true;
        }


        PositionLines(GetRectEdges().ToArray(), spawnedRectLines);

        if (isHandlesVisible)
        {
            RedrawSelectionHandles();
        }
    }

    private List<Edge> GetRectEdges()
    {
        List<Edge> rectEdges = new List<Edge>();
        // Four sides of the bounding box in a closed loop, each ending where the next begins.
        rectEdges.Add(new Edge(new Vector2(xMin, yMin), new Vector2(xMin, yMax)));
        rectEdges.Add(new Edge(new Vector2(xMin,yMax), new Vector2(xMax,yMax)));
        rectEdges.Add(new Edge(new Vector2(xMax,yMax), new Vector2(xMax,yMin)));
        rectEdges.Add(new Edge(new Vector2(xMax,yMin), new Vector2(xMin,yMin)));

        return rectEdges;
    }

    public override void Move(Vector2 offset)
    {
        Math2d.ShiftVertices(vertices, offset);
        // SetPosition rebuilds the bounds from the shifted points.
        SetPosition(vertices);
    }

    public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
    {
        // Handle 1 is the only handle GetHandle reports, so dragging it moves the whole stroke.
        if (handle != 1) return;
        Vector2 offset = p2 - p1;
        Move(offset);
    }

    public override void ToggleHandlesVisible(bool select)
    {
    }

    private void RedrawSelectionHandles()
    {
       
    }



    public override HandleData GetHandle(Vector2 pos)
    {
        // Any click on the stroke's box is reported as handle 1 with the move cursor; otherwise a
        // default HandleData is returned.
        if (IsClicked(pos)) return new HandleData(true, 1, CursorManager.CURSOR.eMOVE, null, Vector2.zero);

        return new HandleData();
    }

    public override bool IsClicked(Vector2 pos)
    {
        // Hit-testing uses the bounding box, not the stroke itself: a point inside it, or within
        // lineThreshold of one of its edges, counts as a click.
        if (polygonAABB.IsPointInside(pos)) return true;


        for (var i = 0; i < polygonAABB.edges.Length; i++)
        {
            if (Math2d.IsPointNearLine(polygonAABB.edges[i], pos, lineThreshold))
                return true;
        }

        return false;
    }

    private void ClearHandles()
    {
       
    }

    public override void ReleaseSelection()
    {
        base.ReleaseSelection();

        ClearHandles();
        RecycleLines(spawnedRectLines);
    }

    public override Rect GetBounds()
    {
        // With no points the bounds are still infinite, so the width and height are not finite.
        return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
    }

    public override Markup Convert2Vim()
    {
        MarkupArrow arrow = null;
        var stroke = GetVimStroke();
        // A pen stroke is exported with a null fill; only its stroke and points carry data.
        MarkupFill fill = null;
        MarkupRect rect = null;
        MarkupText text = null;
        List<vim.Marker.Vector2> points = new List<vim.Marker.Vector2>();

        for (var i = 0; i < vertices.Count; i++)
        {
            points.Add(new vim.Marker.Vector2()
            {
                x = vertices[i].x,
                y = vertices[i].y
            });
        }


        return new Markup(MarkupType.Pen, rect, fill, stroke, text, arrow, points);
    }

    public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
    {
        data.markupType = VectorDocumentProcessor.EMarkupType.Pen;
        data.fillColor = FillColorBGRA();

        FillStrokeData(ref data);

        // Only tracks the highest multiple of NotifyPer reached; the value is not otherwise read
        // here.
        if (vertices.Count / NotifyPer > lastPointsCountDiv)
        {
            lastPointsCountDiv = vertices.Count / NotifyPer;
        }

        // Points are flattened as x,y pairs; 3 points give 6 floats.
        data.points = new float[2 * vertices.Count];
        for (var i = 0; i < vertices.Count; i++)
        {
            data.points[2 * i] = vertices[i].x;
            data.points[2 * i + 1] = vertices[i].y;
        }
    }

    public override IInspector CallInspector(MarkupManager manager)
    {
        var form = manager.penInspector;
        form.Show(new MPPenInspectorModel(this, manager));
        return form;
    }
}

/// <summary>
/// Inspector model for the pen that passes only the border colour, line type and weight through to
/// a ShapeInspectorModel built for the shape.
/// </summary>
public class MPPenInspectorModel : IInspectorModel
{
    private ShapeInspectorModel model;

    public MPPenInspectorModel(MarkupShape shape, MarkupManager manager)
    {
        model = new ShapeInspectorModel(shape, manager);
    }

    public void SaveShapeProps()
    {
        // The model is created in the constructor, so the guard only matters if it is later
        // cleared.
        if (model != null) { model.SaveShapeProps(); }
    }

    public event Action OnModelWasChanged
    {
        // Handlers are attached to the inner model, so they fire on its changes and must be
        // removed through this wrapper or the inner model.
        add { model.OnModelWasChanged += value; }
        remove { model.OnModelWasChanged -= value; }
    }

    public ColorTypeEnum BorderColor
    {
        get { return model.BorderColor; }
        set { model.BorderColor = value; }
    }

    public LineTypeEnum BorderLineType
    {
        get { return model.BorderLineType; }
        set { model.BorderLineType = value; }
    }


    public int BorderWeight
    {
        get { return model.BorderWeight; }
        set { model.BorderWeight = value; }
    }

    public void ChangeBorderWeight(float speed)
    {
        model.ChangeBorderWeight(speed);
    }
}
