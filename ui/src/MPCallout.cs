/*
 * Models a callout markup: a text box, a short connector from the midpoint of the box edge nearest
 * the joint point out to that joint, and an arrow from the joint to the arrowhead point.
 * SetPosition is the single place that rebuilds the box polygon and picks the connector's start
 * edge. Every move, resize, restore and text-fit path ends in it, either directly or through
 * SetPositionByArrowheadAndRectCenter, which re-derives the joint from the box center and
 * arrowhead. Selection drawing spawns line panels and handles lazily and repositions them from
 * that state. Hit tests decide whether a later Move drags the box alone or the whole callout.
 */
using iGUI;
using aux;
using aux.MarkupHelper;
using markup;
using ui.markup;
using UnityEngine;
using vim;
using static VectorDocumentProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using static vim.Marker;
using Type = vim.Marker.MarkupType;
using Vector2 = UnityEngine.Vector2;

public class MPCallout : MarkupShape
{
    /// <summary>
    /// Handles 0-7 come two per box edge: the edge's start point, then its midpoint. With the four
    /// edges built in SetPosition, the joint and arrowhead handles follow at 8 and 9, ten in all.
    /// </summary>
    private const int JOINT_HANDLE_INDEX = 8;
    private const int ARROWHEAD_HANDLE_INDEX = 9;
    private const int TOTAL_HANDLES_COUNT = 10;

    public Vector2 position;
    public Vector2 size;
    public Polygon polygon;

    public Vector2 positionJoint;
    public Vector2 positionEnd;
    /// <summary>
    /// Midpoint of the box edge nearest positionJoint. The connector is drawn from here, and
    /// jointEdgeIndex records which edge was chosen.
    /// </summary>
    public Vector2 jointStart;

    public float rotation;
    /// <summary>
    /// Radian copy of rotation (degrees); SetPosition keeps the two in step.
    /// </summary>
    public float rotationRad;

    /// <summary>
    /// One line panel per polygon vertex, spawned on the first DrawSelection and recycled in
    /// ReleaseSelection.
    /// </summary>
    public List<iGUIPanel> spawnedRectLines = new List<iGUIPanel>();

    private int jointEdgeIndex;

    /// <summary>
    /// Connector line from jointStart to positionJoint; arrowLine runs from positionJoint to
    /// positionEnd.
    /// </summary>
    private iGUIPanel jointLine;
    private iGUIPanel arrowLine;

    public List<MarkupHandle> spawnedHandles = new List<MarkupHandle>();

    public override StatActionType StatisticsEvent { get { return StatActionType.MarkupCallout; } }

    public MPCallout(MarkupManager.AuxData data) : base(data) { }

    protected override string SavePropsKey { get { return "callout"; } }

    protected override IPositionData GetCurrentPositionData()
    {
        return new PositionData(position, size, rotation, positionJoint, positionEnd);
    }

    public override void SetPositionFromData(IPositionData pData)
    {
        PositionData data = pData as PositionData;
        if (data != null)
        {
            SetPosition(data.position, data.size, data.rotation, data.positionJoint, data.positionEnd);
        }
    }

    /// <summary>
    /// Stores the layout, rebuilds the derived polygon and joint start, and sets renderShapeChanged
    /// so render data is refreshed. Corners are the half-extent vectors rotated about position. For
    /// example, with rotation 0, position (0.5,0.5) and size (0.2,0.1), p[0]=(0.4,0.45),
    /// p[1]=(0.6,0.45), p[2]=(0.6,0.55) and p[3]=(0.4,0.55). A negative size is accepted and simply
    /// mirrors the corners.
    /// </summary>
    public void SetPosition(Vector2 position, Vector2 size, float rotation, Vector2 positionJoint, Vector2 positionEnd)
    {
        renderShapeChanged = true;

        this.position = position;
        this.size = size;
        this.positionJoint = positionJoint;
        this.positionEnd = positionEnd;
        this.rotation = rotation;
        this.rotationRad = rotation * Mathf.Deg2Rad;

        Vector2[] p = new Vector2[4];

        float hw = size.x / 2;
        float hh = size.y / 2;

        Vector2 rr = new Vector2(hw, hh);
        Vector2 rl = new Vector2(hw, -hh);

        rr = rr.RotateVertex(rotationRad);
        rl = rl.RotateVertex(rotationRad);

        p[0] = position - rr;
        p[1] = position + rl;
        p[2] = position + rr;
        p[3] = position - rl;

        this.polygon = new Polygon(p);

        // positionJoint is kept only if there are no edges. Otherwise the loop replaces it with
        // the nearest edge midpoint by squared distance, and on a tie the earlier edge wins.
        this.jointStart = positionJoint;
        // Ищем ближайшую к positionJoint точку линии
        float minDist = float.MaxValue;
        for (int i = 0; i < this.polygon.edges.Length; i++)
        {
            var edge = this.polygon.edges[i];
            var sqrDist = (positionJoint - edge.GetMiddle()).sqrMagnitude;
            if (sqrDist < minDist)
            {
                minDist = sqrDist;
                this.jointStart = edge.GetMiddle();
                this.jointEdgeIndex = i;
            }
        }
    }

    /// <param name="arrowhead">Арроу от текст панели к фигуре</param>
    /// <param name="rectCenter">Текст панель</param>
    /// <param name="overrideSize">Размер текст панели (при resize надо поменять только ее размер)</param>
    public void SetPositionByArrowheadAndRectCenter(Vector2 arrowhead, Vector2 rectCenter, Vector2 overrideSize)
    {
        this.size = overrideSize;

        Vector2 joint;
        Vector2 PDir = (arrowhead - rectCenter).normalized;
        float ar = 25 / imgSize.x;
        // Equal magnitudes take the vertical branch. If the arrowhead equals rectCenter the
        // direction is zero, and Mathf.Sign(0), which is 1, places the joint along +y.
        if (Mathf.Abs(PDir.x) > Mathf.Abs(PDir.y))
        {
            joint = new Vector2(-Mathf.Sign(PDir.x), 0) * (ar + this.size.x / 2f);
        }
        else
        {
            joint = new Vector2(0, -Mathf.Sign(PDir.y)) * (ar + this.size.y / 2f);
        }
        // rectCenter - joint undoes the negated sign above, so the joint lands on the arrowhead's
        // side of the box.
        SetPosition(rectCenter, this.size, 0f, rectCenter - joint, arrowhead);
    }

    /// <summary>
    /// Reports the arrowhead point, not the box center.
    /// </summary>
    public override Vector2 GetMassCenter() { return positionEnd; }

    /// <summary>
    /// Runs once per selection change and clears the flag. Missing panels are spawned on first use,
    /// with refreshRect raised whenever something was spawned. Then every line, and the handles if
    /// shown, is moved to the current geometry through relative2gui.
    /// </summary>
    public override void DrawSelection()
    {
        if (!_selectionChanged) return;
        _selectionChanged = false;

        if (!spawnedRectLines.Any())
        {
            for (int i = 0; i < polygon.vcount; i++)
            {
                var arrow = linePrefab.Spawn(containerTransform);
                spawnedRectLines.Add(arrow);
            }

            refreshRect = true;
        }

        if (jointLine == null)
        {
            jointLine = linePrefab.Spawn(containerTransform);
            refreshRect = true;
        }

        if (arrowLine == null)
        {
            arrowLine = linePrefab.Spawn(containerTransform);
            refreshRect = true;
        }

        // Update Joint line
        SetLinePosition(jointLine, relative2gui(jointStart), relative2gui(positionJoint));
        SetLinePosition(arrowLine, relative2gui(positionJoint), relative2gui(positionEnd));

        PositionLines(polygon.edges, this.spawnedRectLines);

        if (this.isHandlesVisible)
        {
            RedrawSelectionHandles();
        }
    }

    /// <summary>
    /// The branch depends on the last IsClicked result. A hit inside or on the box border moves
    /// only the box and re-derives the joint with the arrowhead fixed, and rotation becomes 0. Any
    /// other case translates box, joint and arrowhead together, keeping rotation.
    /// </summary>
    public override void Move(Vector2 offset)
    {
        if (lastSelectedByTextArea)
            SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position + offset, this.size);
        else
            SetPosition(this.position + offset, this.size, this.rotation, this.positionJoint + offset, this.positionEnd + offset);
    }

    /// <summary>
    /// Builds the ten handles only when the list does not already hold exactly ten. It rebuilds
    /// from empty so the index layout stays fixed; hiding recycles them all.
    /// </summary>
    public override void ToggleHandlesVisible(bool select)
    {
        if (isHandlesVisible == select)
            return;

        isHandlesVisible = select;

        if (select)
        {
            if (this.spawnedHandles.Count != TOTAL_HANDLES_COUNT)
            {
                ClearHandles();

                for (int i = 0; i < this.polygon.edges.Length; i++)
                {
                    this.spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
                    this.spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
                }

                this.spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
                this.spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
            }

            RedrawSelectionHandles();
        }
        else
        {
            ClearHandles();
        }

        refreshRect = true;
    }

    /// <summary>
    /// Expects the ten handles laid out by ToggleHandlesVisible. For edge i, handle 2i sits on the
    /// edge's p1 and 2i+1 on its midpoint, the numbering DragHandle's cases depend on.
    /// </summary>
    private void RedrawSelectionHandles()
    {
        for (int i = 0; i < this.polygon.edges.Length; i++)
        {
            Edge edge = this.polygon.edges[i];

            MarkupHandle h1 = this.spawnedHandles[2 * i];
            h1.setPosition(relative2gui(edge.p1));

            MarkupHandle h2 = this.spawnedHandles[2 * i + 1];
            h2.setPosition(relative2gui(edge.GetMiddle()));
        }

        MarkupHandle handleJoint = this.spawnedHandles[JOINT_HANDLE_INDEX];
        handleJoint.setPosition(relative2gui(this.positionJoint));

        MarkupHandle handleArrow = this.spawnedHandles[ARROWHEAD_HANDLE_INDEX];
        handleArrow.setPosition(relative2gui(this.positionEnd));
    }

    /// <summary>
    /// A handle hit gives a drag cursor and that handle. Otherwise a body hit gives a move cursor
    /// with a negative index. Calling IsClicked here also updates lastSelectedByTextArea, which
    /// decides how the following Move behaves.
    /// </summary>
    public override HandleData GetHandle(Vector2 pos)
    {
        bool resizeRotateOnly = false;

        Vector2 handlePos;
        int index = GetHandle(this.spawnedHandles, pos, out handlePos);

        CursorManager.CURSOR cType = CursorManager.CURSOR.eNONE;
        if (index >= 0)
        {
            cType = CursorManager.CURSOR.eDRAG;
        }

        MarkupHandle activeHandle = null;
        if (index >= 0)
        {
            activeHandle = spawnedHandles[index];
            resizeRotateOnly = true;
        }
        else if (this.IsClicked(pos))
        {
            cType = CursorManager.CURSOR.eMOVE;
            resizeRotateOnly = true;
        }

        return new HandleData(resizeRotateOnly, index, cType, activeHandle, handlePos);
    }

    /// <summary>
    /// d is the pointer delta in the same coordinates as position. actualD is d turned into the
    /// box's unrotated frame, so width and height change along the box axes. Box resizes go through
    /// SetPositionByArrowheadAndRectCenter, so the joint is re-derived and rotation becomes 0. The
    /// joint and arrowhead cases call SetPosition and move one point only.
    /// </summary>
    public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
    {
        if (handle < 0)
            return;

        Vector2 d = p2 - p1;
        // shift is changed because of rotation 
        Vector2 actualD = d.RotateVertex(-rotationRad);
        switch (handle)
        {
            case 0:
                {
                    // Corner case, keeping position + size/2 fixed. At rotation 0, size (0.2,0.1)
                    // and d (-0.02,-0.01) give size (0.22,0.11) and a center shift of
                    // (-0.01,-0.005). The corner at (x+0.1, y+0.05) is unchanged.
                    SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position + d / 2, this.size - actualD);
                }
                break;

            case 1:
                {
                    // Only the box-local vertical part counts, and half of it, turned back into
                    // world axes, moves the center. At rotation 0 the side at position.y +
                    // size.y/2 stays.
                    Vector2 vert = new Vector2(0, actualD.y);
                    Vector2 posShift = vert.RotateVertex(rotationRad) / 2;
                    SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position + posShift, this.size - vert);
                }
                break;

            case 2:
                {
                    // Width grows with +x and height shrinks with +y, keeping the corner
                    // (position.x - size.x/2, position.y + size.y/2) fixed.
                    Vector2 diff = new Vector2(actualD.x, -actualD.y);
                    SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position + d / 2, this.size + diff);
                }
                break;

            case 3:
                {
                    // Horizontal-only resize that keeps the side at position.x - size.x/2 fixed at
                    // rotation 0.
                    Vector2 horz = new Vector2(actualD.x, 0);
                    Vector2 posShift = horz.RotateVertex(rotationRad) / 2;
                    SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position + posShift, this.size + horz);
                }
                break;

            case 4:
                {
                    // Grows with the drag and keeps position - size/2 fixed.
                    SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position + d / 2, this.size + actualD);
                }
                break;

            case 5:
                {
                    // Vertical-only resize that keeps the side at position.y - size.y/2 fixed at
                    // rotation 0.
                    Vector2 vert = new Vector2(0, actualD.y);
                    Vector2 posShift = vert.RotateVertex(rotationRad) / 2;
                    SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position + posShift, this.size + vert);
                }
                break;

            case 6:
                {
                    // Keeps the corner (position.x + size.x/2, position.y - size.y/2) fixed.
                    Vector2 diff = new Vector2(-actualD.x, actualD.y);
                    SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position + d / 2, this.size + diff);
                }
                break;

            case 7:
                {
                    // Horizontal-only resize that keeps the side at position.x + size.x/2 fixed at
                    // rotation 0.
                    Vector2 horz = new Vector2(actualD.x, 0);
                    Vector2 posShift = horz.RotateVertex(rotationRad) / 2;
                    SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position + posShift, this.size - horz);
                }
                break;

            case JOINT_HANDLE_INDEX:
                // Box and rotation stay put, but SetPosition re-picks the nearest edge, so the
                // connector can jump to another side.
                SetPosition(position, size, rotation, this.positionJoint + d, this.positionEnd);
                break;

            case ARROWHEAD_HANDLE_INDEX:
                SetPosition(position, size, rotation, positionJoint, this.positionEnd + d);
                break;
        };
    }

    /// <summary>
    /// Set by every IsClicked call and read by Move. It starts true, so a Move before any hit test
    /// moves only the box.
    /// </summary>
    private bool lastSelectedByTextArea = true;
    /// <summary>
    /// Dragging a handle past the opposite side leaves a negative size. On release it is made
    /// positive and the box is re-laid out around the same center and arrowhead, which also
    /// recomputes the joint.
    /// </summary>
    public override void OnMouseUp()
    {
        base.OnMouseUp();

        var size = this.size;
        bool corrected = false;
        if (size.x < 0)
        {
            size.x = -size.x;
            corrected = true;
        }
        if (size.y < 0)
        {
            size.y = -size.y;
            corrected = true;
        }

        if (corrected)
            SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position, size);
    }

    /// <summary>
    /// Only the box interior counts here, and unlike IsClicked it leaves lastSelectedByTextArea
    /// unchanged.
    /// </summary>
    public override bool IsClickedOnText(Vector2 pos)
    {
        if (polygon.IsPointInside(pos))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tests the interior, then the border, then the connector, then the arrow, with lines matched
    /// within lineThreshold. lastSelectedByTextArea ends true for interior or border hits and false
    /// for anything else, misses included.
    /// </summary>
    public override bool IsClicked(Vector2 pos)
    {
        lastSelectedByTextArea = polygon.IsPointInside(pos);
        if (lastSelectedByTextArea)
            return true;

        //Check rect
        for (int i = 0; i < this.polygon.edges.Length; i++)
        {
            if (Math2d.IsPointNearLine(this.polygon.edges[i], pos, lineThreshold))
            {
                lastSelectedByTextArea = true;
                return true;
            }
        }

        //Check joint
        var jointEdge = new Edge(polygon.edges[jointEdgeIndex].GetMiddle(), this.positionJoint);
        if (Math2d.IsPointNearLine(jointEdge, pos, lineThreshold))
        {
            return true;
        }

        //Check arrowhead
        var arrowEdge = new Edge(this.positionJoint, this.positionEnd);
        if (Math2d.IsPointNearLine(arrowEdge, pos, lineThreshold))
        {
            return true;
        }


        return false;
    }

    /// <summary>
    /// An empty list makes the next ToggleHandlesVisible(true) spawn a fresh set of ten.
    /// </summary>
    private void ClearHandles()
    {
        foreach (MarkupHandle mph in this.spawnedHandles)
        {
            mph.Recycle(stayActiveOnRecycle: true);
        }
        this.spawnedHandles.Clear();
    }

    public override IInspector CallInspector(MarkupManager manager)
    {
        var inspector = manager.calloutInspector;

        MPCalloutInspectorModel model = new MPCalloutInspectorModel(this, manager);
        inspector.Show(model);
        return inspector;
    }

    /// <summary>
    /// Recycles the handles and all three line groups. The next DrawSelection spawns whatever is
    /// missing again.
    /// </summary>
    public override void ReleaseSelection()
    {
        base.ReleaseSelection();
        
        ClearHandles();
        RecycleLines(spawnedRectLines);
        RecycleLine(ref jointLine);
        RecycleLine(ref arrowLine);
    }

    /// <summary>
    /// Axis-aligned box over the joint, the arrowhead and the four corners. jointStart lies on an
    /// edge, so it is already covered.
    /// </summary>
    public override Rect GetBounds()
    {
        List<Vector2> vertices = new List<Vector2>();
        vertices.Add(positionJoint);
        vertices.Add(positionEnd);
        vertices.AddRange(this.polygon.vertices.ToList());

        return Math2d.CalculateAABB(vertices.ToArray());
    }

    /// <summary>
    /// The vector form pairs a rect at position, size and rotation with an arrow from the joint to
    /// the arrowhead. jointStart is not passed, and the point list stays null.
    /// </summary>
    public override Markup Convert2Vim()
    {
        var arrowhead = new MarkupArrow(this.positionJoint.ToMrkrV2(),
                                        this.positionEnd.ToMrkrV2(), this.arrowSize,
                                        (int)this.eArrowStart, (int)this.eArrowEnd);

        MarkupStroke strokeMrkr = GetVimStroke();
        MarkupFill fillMrkr = GetVimFill();
        MarkupRect coModel = new MarkupRect(position.ToMrkrV2(), size.ToMrkrV2(), rotation);
        MarkupText text = GetVimText();

        List<vim.Marker.Vector2> li_points = null;

        return new Markup(Type.Callout, coModel, fillMrkr, strokeMrkr, text, arrowhead, li_points);
    }

    public override bool IsTextElement()
    {
        return true;
    }

    /// <summary>
    /// Grows the box to fit the text and never shrinks it, comparing against absolute size so a
    /// mirrored box is judged by magnitude. Extra height shifts the center by -dh/2, keeping the
    /// side at position.y + size.y/2. Extra width shifts it by +dw/2, keeping position.x -
    /// size.x/2. Example: width 0.2 and text width 0.3 give width 0.3 and center x +0.05, so the
    /// left side is unchanged.
    /// </summary>
    public override void RefreshWithTextExtents(float tWidth, float tHeight)
    {
        bool isModified = false;

        Vector2 mSize = new Vector2(Mathf.Abs(this.size.x), Mathf.Abs(this.size.y));
        Vector2 posOffset = Vector2.zero;

        // increase height
        if (!Mathf.Approximately(tHeight, mSize.y) && tHeight > mSize.y)
        {
            Vector2 posDelta = new Vector2(0f, -(tHeight - mSize.y) / 2);
            posOffset = posOffset + posDelta;
            mSize = mSize.SetY(tHeight);
            isModified = true;
        }

        // increase width
        if (!Mathf.Approximately(tWidth, mSize.x) && tWidth > mSize.x)
        {
            Vector2 posDelta = new Vector2((tWidth - mSize.x) / 2, 0f);
            posOffset = posOffset + posDelta;
            mSize = mSize.SetX(tWidth);
            isModified = true;
        }

        if (isModified)
        {
            // update anchor and re-draw
            Vector2 posValue = this.position + posOffset;
            this.SetPositionByArrowheadAndRectCenter(this.positionEnd, posValue, mSize);
        }
    }

    /// <summary>
    /// Fills the render record. The box is given as left/top plus size and rotation, joint and
    /// arrowhead as start and end, and jointStart as the callout point. Text goes as UTF-8 bytes
    /// with margins of half the text size. Alignment is coded Left 0, Right 1, anything else 2.
    /// </summary>
    public override void UpdateRenderData(ref MarkupData data)
    {
        data.markupType = EMarkupType.TextPointer;
        data.left = position.x - size.x / 2;
        data.top = position.y - size.y / 2;
        data.width = size.x;
        data.height = size.y;
        data.rotation = rotation;

        data.startX = positionJoint.x;
        data.startY = positionJoint.y;
        data.endX = positionEnd.x;
        data.endY = positionEnd.y;

        data.calloutX = jointStart.x;
        data.calloutY = jointStart.y;

        data.fillColor = FillColorBGRA();
        FillStrokeData(ref data);

        data.arrowSize = arrowSize;
        data.startType = (int)eArrowStart;
        data.endType = (int)eArrowEnd;

        data.textString = System.Text.Encoding.UTF8.GetBytes(text);
        data.textColor = textColor.ToIntBGRA();
        data.textSize = textSize;
        data.textMargins = textSize * 0.5f;

        if (this.textAlignment == TextAlignmentEnum.Left)
        {
            data.textAlignment = 0;
        }
        else if (this.textAlignment == TextAlignmentEnum.Right)
        {
            data.textAlignment = 1;
        }
        else
        {
            data.textAlignment = 2;
        }

    }

    /// <summary>
    /// Snapshot of the inputs SetPosition needs; the polygon and joint start are recomputed on
    /// restore. SetPositionFromData ignores snapshots of any other type.
    /// </summary>
    public class PositionData : IPositionData
    {
        public Vector2 position;
        public Vector2 size;
        public float rotation;

        public Vector2 positionJoint;
        public Vector2 positionEnd;

        public PositionData(Vector2 position, Vector2 size, float rotation, Vector2 positionJoint, Vector2 positionEnd)
        {
            this.position = position;
            this.size = size;
            this.rotation = rotation;
            this.positionJoint = positionJoint;
            this.positionEnd = positionEnd;
        }
    }
}
