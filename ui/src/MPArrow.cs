/*
 * Models an arrow markup as one edge between two points, drawn as a spawned line panel plus two
 * end handles. SetPosition stores the edge and marks renderShapeChanged; Move and DragHandle both
 * go through it. DrawSelection redraws the line only when the base _selectionChanged flag is set,
 * and the handles are placed from the same edge via relative2gui. GetHandle tells an end-handle
 * hit (drag cursor) from a hit on the line body (move cursor). Convert2Vim and UpdateRenderData
 * copy the same endpoints, arrow size and arrowhead types out for saving and rendering.
 */
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;
using iGUI;
using markup;
using vim;
using aux;
using Vector2 = UnityEngine.Vector2;

public class MPArrow : MarkupShape
{
	public override vim.StatActionType StatisticsEvent
	{
		get { return vim.StatActionType.MarkupArrow; }
	}

	protected override string SavePropsKey { get { return "arrow"; } }

	protected override MarkupShape.IPositionData GetCurrentPositionData()
	{
		return new PositionData(position);
	}

	public override void SetPositionFromData(MarkupShape.IPositionData pData)
	{
		var data = pData as PositionData;
		if (data != null)
		{
			SetPosition(data.position.p1, data.position.p2);
		}
	}
	
	public class PositionData : MarkupShape.IPositionData
	{
		public Edge position;
		public PositionData(Edge position)
		{
			this.position = position;
		}
	}

	private Edge position;
	public iGUIPanel spawnedLine = null;
	public List<MarkupHandle> spawnedHandles = new List<MarkupHandle>();

	public MPArrow(MarkupManager.AuxData data)
		: base(data)
	{

	}

	public override void DrawSelection()
	{	
		// The flag is cleared before drawing, so repeated calls with no new selection change do
		// nothing.
		if ( !_selectionChanged ) {
			return;
		}
		_selectionChanged = false;
		// The line panel is spawned on first use and reused after that; refreshRect is set only
		// when a new panel is created.
		if ( spawnedLine == null )
		{
			spawnedLine = linePrefab.Spawn(containerTransform);
			refreshRect = true;
		}
		// Endpoints are kept in relative coordinates and converted to GUI space only for drawing.
		SetLinePosition(spawnedLine, this.relative2gui(position.p1), this.relative2gui(position.p2));
		if (isHandlesVisible)
		{
			RedrawSelectionHandles();

		}
	}

	public void SetPosition(Vector2 start, Vector2 end)
	{
		renderShapeChanged = true;
		position = new Edge(start, end);
	}

    public override Vector2 GetMassCenter()
    {
        return position.GetMiddle();
    }

    public override Rect GetBounds() {
        List<Vector2> vertices = new List<Vector2>();
        vertices.Add(position.p1);
        vertices.Add(position.p2);
        return aux.MarkupHelper.Math2d.CalculateAABB(vertices.ToArray());
    }
    public override void Move(Vector2 offset) {
        SetPosition(position.p1 + offset, position.p2 + offset);
    }
    public override HandleData GetHandle(Vector2 pos)
    {
        bool IsInsideShape = false;
        Vector2 offset;
        // Handles are tested before the line body, so a pointer on an end handle drags that
        // endpoint instead of moving the whole arrow; a negative index means no handle was hit.
        int handle = GetHandle(spawnedHandles, pos, out offset);
        CursorManager.CURSOR toCursor = CursorManager.CURSOR.eNONE;
        if (handle >= 0)
        {
            toCursor = CursorManager.CURSOR.eDRAG;
        }
        MarkupHandle handleObj = null;
        if (handle >= 0)
        {
            handleObj = spawnedHandles[handle];
            IsInsideShape = true;
        }
        else if (IsClicked(pos))
        {
            toCursor = CursorManager.CURSOR.eMOVE;
            IsInsideShape = true;
        }

        // offset is whatever the handle lookup wrote, and it is passed on even when no handle was
        // hit.
        return new HandleData(IsInsideShape, handle, toCursor, handleObj, offset);
    }
    public override void DragHandle(Vector2 p1, Vector2 mPos, int handle)
    {
        if (handle < 0)
        {
            return;
        }

        // Index 0 is p1 and index 1 is p2, the same order RedrawSelectionHandles uses; any other
        // index is ignored.
        switch (handle)
        {
            case 0:
                Vector2 p = mPos;
                Vector2 p2 = position.p2;
                // With left Shift held, the dragged endpoint snaps to the horizontal or vertical
                // line through the fixed end, along the axis with the larger difference. For
                // example, with p2 at (0,0) and the mouse at (5,2), p1 becomes (5,0). When both
                // differences are equal, it snaps vertically.
                if (Input.GetKey(KeyCode.LeftShift))
                {
                    Vector2 diff1 = p - p2;
                    if (Mathf.Abs(diff1.x) > Mathf.Abs(diff1.y))
                    {
                        this.SetPosition(p2 + new Vector2(diff1.x, 0), p2);
                    }
                    else
                    {
                        this.SetPosition(p2 + new Vector2(0, diff1.y), p2);
                    }
                }
                else
                {
                    this.SetPosition(p, p2);
                }
                break;
            case 1:
                Vector2 p1_1 = position.p1;
                Vector2 p2_1 = mPos;

                if (Input.GetKey(KeyCode.LeftShift))
                {
                    Vector2 diff1 = p2_1 - p1_1;
                    if (Mathf.Abs(diff1.x) > Mathf.Abs(diff1.y))
                    {
                        this.SetPosition(p1_1, p1_1 + new Vector2(diff1.x, 0));
                    }
                    else
                    {
                        this.SetPosition(p1_1, p1_1 + new Vector2(0, diff1.y));
                    }
                }
                else
                {
                    this.SetPosition(p1_1, p2_1);
                }
                break;
        }
    }

    public override void ToggleHandlesVisible(bool visible)
    {
        // Asking for the current state returns at once, so refreshRect is not set in that case.
        if (isHandlesVisible == visible)
        {
            return;
        }
        isHandlesVisible = visible;
        if (visible)
        {
            // Handles are rebuilt whenever the list does not hold exactly two, because
            // RedrawSelectionHandles indexes 0 and 1 directly.
            if (spawnedHandles.Count != 2)
            {
                ClearHandles();
                spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
                spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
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
        spawnedHandles[0].setPosition(this.relative2gui(position.p1));
        spawnedHandles[1].setPosition(this.relative2gui(position.p2));
    }

    public override bool IsClicked(Vector2 pos)
    {
        // The hit test is a distance check against the edge using lineThreshold.
        return aux.MarkupHelper.Math2d.IsPointNearLine(position, pos, lineThreshold);
    }

    private void ClearHandles()
    {
        foreach (var h in spawnedHandles)
        {
            h.Recycle();
        }
        spawnedHandles.Clear();
    }

    /// <summary>
    /// After release, both the handles and the line panel are gone; a later DrawSelection with a
    /// selection change spawns a new line.
    /// </summary>
    public override void ReleaseSelection()
    {
        base.ReleaseSelection();
        ClearHandles();
        RecycleLine(ref spawnedLine);
    }

    public override IInspector CallInspector(MarkupManager manager)
    {
        var inspector = manager.arrowInspector;
        inspector.Show(new MPArrowInspectorModel(this, manager));
		return inspector;
    }
    
    public override vim.Marker.Markup Convert2Vim() {
	    // The arrowhead enums are passed as ints.
	    vim.Marker.MarkupArrow arrow = new vim.Marker.MarkupArrow(position.p1.ToMrkrV2(), 
	                                                              position.p2.ToMrkrV2(), 
	                                                               arrowSize, 
	                                                               (int)eArrowStart, 
	                                                               (int)eArrowEnd);
	    vim.Marker.MarkupStroke stroke = GetVimStroke();
        vim.Marker.MarkupFill fill = null;
        vim.Marker.MarkupRect rect = null;
        vim.Marker.MarkupText text = null;
        List<vim.Marker.Vector2> points = null;
        // Only the stroke and arrow parts are filled; rect, fill, text and points stay null.
        return new vim.Marker.Markup( vim.Marker.MarkupType.Arrow, rect, fill, stroke, text, arrow, points );
    }

    public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data) {
        // The arrow is rendered as a Line carrying arrow data; fillColor is set to 0 last, after
        // FillStrokeData has run.
        data.markupType = VectorDocumentProcessor.EMarkupType.Line;
        data.startX = position.p1.x;
        data.startY = position.p1.y;
        data.endX = position.p2.x;
        data.endY = position.p2.y;
        FillStrokeData(ref data);
        data.arrowSize = arrowSize;
        data.startType = (int)eArrowStart;
        data.endType = (int)eArrowEnd;
        data.fillColor = 0;
    }
}
