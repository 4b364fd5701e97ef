/*
 * Models a crop area: an unrotated rectangle kept as center and size, from which SetPosition
 * rebuilds a four-corner polygon. That polygon drives hit tests, bounds, outline lines and eight
 * resize handles. Move and handle drags only call SetPosition, and a release with a negative size
 * flips it back. When drawOuterArea is on, four panels cover the image outside the rectangle,
 * optionally semi-transparent. It produces no vector markup or render data and opens no inspector.
 */
using iGUI;
using aux;
using aux.MarkupHelper;
using markup;
using ui.markup;
using UnityEngine;
using vim;
using static VectorDocumentProcessor;
using System.Collections.Generic;
using System.Linq;
using Vector2 = UnityEngine.Vector2;

public class MPCropArea : MarkupShape
{
    public Vector2 center;
    public Vector2 size;

    public Polygon polygon;

    public List<iGUIPanel> spawnedLines = new List<iGUIPanel>();

    public List<iGUIPanel> spawnedPanels = new List<iGUIPanel>();

    public List<MarkupHandle> spawnedHandles = new List<MarkupHandle>();

    private const int HANDLE_MAX = 8;

    private iGUIPanel cropPanelPrefab;

    private Transform outerCropAreaTransform;

    /// <summary>
    /// Alpha used for the outer panels while transparentPanels is set; otherwise they are opaque.
    /// </summary>
    private float alphaWhenTransparent = 0.7f;

    /// <summary>
    /// Remembered so panels spawned later by RefreshOuterArea get the same alpha.
    /// </summary>
    private bool transparentPanels = true;

    public override StatActionType StatisticsEvent { get { return StatActionType.MarkupViewPort; } }

    public MPCropArea(MarkupManager.AuxData data, iGUIPanel cropPanelPrefab, iGUIContainer outerCropAreaContainer, Vector2 positionCenter, Vector2 pSize) : base(data)
    {
        this.cropPanelPrefab = cropPanelPrefab;
        this.outerCropAreaTransform = outerCropAreaContainer.transform;

        SetPosition(positionCenter, pSize);
    }

    protected override string SavePropsKey { get { return "MPViewPort"; } }

    private bool _drawOuterArea;
    /// <summary>
    /// A changed value immediately spawns and lays out, or recycles, the outer panels; setting the
    /// same value does nothing.
    /// </summary>
    public bool drawOuterArea
    {
        get { return _drawOuterArea; }
        set
        {
            if (_drawOuterArea != value)
            {
                _drawOuterArea = value;
                RefreshOuterArea();
            }
        }
    }

    /// <summary>
    /// Applies to panels already spawned and is stored for any spawned later.
    /// </summary>
    public void SetOuterPanelsAlpha(bool transparent)
    {
        transparentPanels = transparent;
        for (int i = 0; i < this.spawnedPanels.Count; i++)
        {
            spawnedPanels[i].color.a = transparentPanels ? alphaWhenTransparent : 1f;
        }
    }

    protected override IPositionData GetCurrentPositionData()
    {
        return new PositionData(center, size, 0f);
    }

    public override void SetPositionFromData(IPositionData pData)
    {
        PositionData data = pData as PositionData;
        if (data != null)
        {
            SetPosition(data.position, data.size);
        }
    }

    /// <summary>
    /// Same corner layout as the callout, without rotation. Center (0.5,0.5) and size (0.2,0.1)
    /// give (0.4,0.45), (0.6,0.45), (0.6,0.55) and (0.4,0.55). It does not lay out the outer panels
    /// again.
    /// </summary>
    public void SetPosition(Vector2 positionCenter, Vector2 pSize)
    {
        renderShapeChanged = true;

        this.center = positionCenter;
        this.size = pSize;
        Vector2[] p = new Vector2[4];

        float hw = size.x / 2;
        float hh = size.y / 2;

        Vector2 rr = new Vector2(hw, hh);
        Vector2 rl = new Vector2(hw, -hh);

        p[0] = positionCenter - rr;
        p[1] = positionCenter + rl;
        p[2] = positionCenter + rr;
        p[3] = positionCenter - rl;

        this.polygon = new Polygon(p);
    }

    public override Vector2 GetMassCenter() { return this.center; }

    /// <summary>
    /// Runs once per selection change. It spawns one outline panel per vertex on first use, then
    /// positions the lines and, if shown, the handles.
    /// </summary>
    public override void DrawSelection()
    {
        if (!_selectionChanged) return;
        _selectionChanged = false;

        if (!spawnedLines.Any())
        {
            for (int i = 0; i < polygon.vcount; i++)
            {
                var arrow = linePrefab.Spawn(containerTransform);
                spawnedLines.Add(arrow);
            }

            refreshRect = true;
        }

        PositionLines(polygon.edges, this.spawnedLines);

        if (this.isHandlesVisible)
        {
            RedrawSelectionHandles();
        }
    }

    /// <summary>
    /// Relative coordinates span x 0..1 and y 0..aspect. Panel 0 covers x from 0 to the rect's xMin
    /// and panel 3 from xMax to 1, both over the full height. Panels 1 and 2 span the rect's width
    /// from yMax to aspect and from 0 to yMin. Outer edges are pushed outward by Ceil(imgSize.x)
    /// and Ceil(imgSize.y) in gui units.
    /// </summary>
    public void RefreshOuterArea()
    { 
        if (drawOuterArea)
        {
             if (!spawnedPanels.Any())
             {
                 // Spawned once, in the fixed index order the layout below depends on.
                 for (int i = 0; i < 4; i++)
                 {
                    spawnedPanels.Add(cropPanelPrefab.Spawn(outerCropAreaTransform));
                     spawnedPanels[i].color.a  = transparentPanels ? alphaWhenTransparent : 1f;
                 }
                 refreshRect = true;
             }

            var aspect = imgSize.y / imgSize.x; // image should be already loaded.
            var rect = GetBounds();
            var deltaWidth = Mathf.Ceil(imgSize.x);
            var deltaHeight = Mathf.Ceil(imgSize.y);
            Vector2 pos = relative2gui(new Vector2(0f, aspect)) - new Vector2(deltaWidth, deltaHeight);
            Vector2 size =  relative2guiSize(new Vector2(rect.xMin, aspect)) + new Vector2(deltaWidth, 2 * deltaHeight);

            this.spawnedPanels[0].setPositionAndSize(new Rect(pos, size));  //Top Left

            Vector2 pos1 = relative2gui(new Vector2(rect.xMin, aspect));
            // Each panel's x starts exactly where the previous panel ends, so neighbours share
            // their edge.
            pos1.x = pos.x + size.x;
            Vector2 size1 = relative2guiSize(new Vector2(rect.xMax - rect.xMin, aspect - rect.yMax));
            pos1 -= new Vector2(0f, deltaHeight);
            size1 += new Vector2(0f, deltaHeight);

            this.spawnedPanels[1].setPositionAndSize(new Rect(pos1, size1));  //Top

            Vector2 pos2 = relative2gui(new Vector2(rect.xMin, rect.yMin));
            pos2.x = pos.x + size.x;
            Vector2 size2 = relative2guiSize(new Vector2(rect.xMax - rect.xMin, rect.yMin));
            size2 += new Vector2(0f, deltaHeight);

            this.spawnedPanels[2].setPositionAndSize(new Rect(pos2, size2));  //Bottom

            Vector2 pos3 = relative2gui(new Vector2(rect.xMax, aspect));
            pos3.x = pos1.x + size1.x;
            Vector2 size3 = relative2guiSize(new Vector2(1f - rect.xMax, aspect));
            pos3 -= new Vector2(0f, deltaHeight);
            size3 += new Vector2(deltaWidth, 2 * deltaHeight);

            this.spawnedPanels[3].setPositionAndSize(new Rect(pos3, size3)); //Top Right
        }
         else
         {
            // Turning the cover off recycles and empties the list, so turning it on again spawns a
            // fresh set.
            if (spawnedPanels.Any())
            {
                foreach (iGUIPanel mph in this.spawnedPanels)
                    mph.Recycle(stayActiveOnRecycle: true);

                this.spawnedPanels.Clear();
                refreshRect = true;
            }
        }
    }

    public override void Move(Vector2 offset)
    {
        SetPosition(this.center + offset, this.size);
    }

    /// <summary>
    /// Same handle numbering and fixed-side rules as the callout, with no rotation. Each corner
    /// shifts the center by d/2 and changes size so the opposite corner stays; each midpoint uses
    /// one axis of d. Example for case 4: center (0.5,0.5), size (0.2,0.1) and d (0.02,0.01) give
    /// size (0.22,0.11) and center (0.51,0.505). center - size/2 stays at (0.4,0.45).
    /// </summary>
    public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
    {
        if (handle < 0)
            return;

        Vector2 d = p2 - p1;
        switch (handle)
        {
            case 0:
                SetPosition(this.center + d / 2, this.size - d);
                break;

            case 1:
                // Only d.y is used; half of it moves the center, so the side at center.y +
                // size.y/2 stays fixed.
                Vector2[] vert = new Vector2[2] { Vector2.zero, new Vector2(0, d.y) };

                Vector2 posShiftV = vert[1] / 2;
                SetPosition(this.center + posShiftV, this.size - vert[1]);
                break;

            case 2:
                Vector2 diff = new Vector2(d.x, -d.y);
                SetPosition(this.center + d / 2, this.size + diff);
                break;

            case 3:
                // move horz component of distance to width, compensate price by position
                Vector2[] horz = new Vector2[2] { Vector2.zero, new Vector2(d.x, 0) };

                Vector2 posShiftH = horz[1] / 2;
                SetPosition(this.center + posShiftH, this.size + horz[1]);
                break;

            case 4:
                SetPosition(this.center + d / 2, this.size + d);
                break;

            case 5:
                {
                    Vector2 vert1 = new Vector2(0, d.y);
                    float posShift = vert1.y / 2;
                    SetPosition(this.center + new Vector2(0, posShift), this.size + vert1);
                }
                break;

            case 6:
                {
                    Vector2 diff1 = new Vector2(-d.x, d.y);
                    SetPosition(this.center + d / 2, this.size + diff1);
                }
                break;

            case 7:
                {
                    // move horz component of distance to width, compensate price by position
                    Vector2 horz1 = new Vector2(d.x, 0);
                    float posShift = horz1.x / 2;
                    SetPosition(this.center + new Vector2(posShift, 0), this.size - horz1);
                }
                break;
        };
    }

    /// <summary>
    /// A drag past the opposite side leaves a negative width or height. On release it is flipped,
    /// keeping the same area around the same center.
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
            SetPosition(this.center, size);
    }

    /// <summary>
    /// Every handle resizes; none rotates.
    /// </summary>
    public override bool IsRotationHandler(int handleIndx)
    {
        return false;
    }

    public override void ToggleHandlesVisible(bool select)
    {
        if (isHandlesVisible == select)
            return;

        isHandlesVisible = select;

        if (select)
        {
            RedrawSelectionHandles();
        }
        else
        {
            ClearHandles();
        }

        refreshRect = true;
    }

    /// <summary>
    /// Unlike the callout, handles are spawned here, and the set is rebuilt from empty whenever the
    /// count isn't two per edge.
    /// </summary>
    private void RedrawSelectionHandles()
    {
        if (this.spawnedHandles.Count != this.polygon.edges.Length * 2)
        {
            ClearHandles();

            for (int i = 0; i < this.polygon.edges.Length; i++)
            {
                this.spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
                this.spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
            }
        }

        for (int i = 0; i < this.polygon.edges.Length; i++)
        {
            Edge edge = this.polygon.edges[i];

            MarkupHandle h1 = this.spawnedHandles[2 * i];
            h1.setPosition(relative2gui(edge.p1));

            MarkupHandle h2 = this.spawnedHandles[2 * i + 1];
            h2.setPosition(relative2gui(edge.GetMiddle()));
        }
    }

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
    /// A border hit within lineThreshold or any interior point counts, so the whole area can be
    /// grabbed for Move.
    /// </summary>
    public override bool IsClicked(Vector2 pos)
    {
        for (int i = 0; i < this.polygon.edges.Length; i++)
        {
            if (Math2d.IsPointNearLine(this.polygon.edges[i], pos, lineThreshold))
            {
                return true;
            }
        }

        if (polygon.IsPointInside(pos))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The emptied list makes the next RedrawSelectionHandles spawn a new set.
    /// </summary>
    private void ClearHandles()
    {
        foreach (MarkupHandle mph in this.spawnedHandles)
        {
            mph.Recycle(stayActiveOnRecycle: true);
        }
        this.spawnedHandles.Clear();
    }

    /// <summary>
    /// Outer panels are left alone here; only drawOuterArea removes them.
    /// </summary>
    public override void ReleaseSelection()
    {
        base.ReleaseSelection();

        ClearHandles();
        RecycleLines(spawnedLines);
    }

    public override vim.Marker.Markup Convert2Vim()
    {
        return null;
    }

    public override IInspector CallInspector(MarkupManager manager)
    {
        return null;
    }

    /// <summary>
    /// RefreshOuterArea reads these bounds, so the cover only matches the rectangle after
    /// SetPosition has run.
    /// </summary>
    public override Rect GetBounds()
    {
        return Math2d.CalculateAABB(this.polygon.vertices);
    }

    public override bool IsTextElement()
    {
        return false;
    }

    public override void UpdateRenderData(ref MarkupData data)
    {
        
    }

    /// <summary>
    /// GetCurrentPositionData fills this with rotation 0. SetPositionFromData uses only position
    /// and size and ignores snapshots of any other type.
    /// </summary>
    public class PositionData : IPositionData
    {
        public Vector2 position;
        public Vector2 size;
        public float rotation;

        public Vector2 positionJoint;
        public Vector2 positionEnd;

        public PositionData(Vector2 position, Vector2 size, float rotation)
        {
            this.position = position;
            this.size = size;
            this.rotation = rotation;
        }
    }
}
