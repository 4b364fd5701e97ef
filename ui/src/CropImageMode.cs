/*
 * Drives a single interactive crop rectangle over the image. A drag on empty space draws a new
 * area. Later drags either pull one of its handles or move the whole area. On release the area is
 * clamped back inside the image. DragStart stores the start point, the creating flag and the
 * grabbed handle in fields that Drag reads on every move, so DragStart must come before Drag and
 * FinishDrag. Hover and Press share UpdateHoveringCursor, which picks a cursor from what lies
 * under the pointer and highlights the hovered handle.
 */
using UnityEngine;
using aux;

public class CropImageMode : IMarkupMode, IGestureHandler
{
    /// <summary>
    /// True while the current drag is drawing a new area rather than editing the existing one;
    /// DragStart sets it and Drag reads it.
    /// </summary>
    bool isCreatingAreaDrag = false;

    protected MarkupManager manager;
    /// <summary>
    /// Null until the first drag creates an area, unless one is passed to the constructor; once set
    /// it is reused for every later drag.
    /// </summary>
    MPCropArea cropArea;

    /// <summary>
    /// Handle currently highlighted under the pointer; SelectHandle turns its highlight off before
    /// replacing it.
    /// </summary>
    MarkupShape.HandleData selectedHandle;
    /// <summary>
    /// Drag start in transformed coordinates; while creating, it stays fixed as one corner of the
    /// new area.
    /// </summary>
    Vector2 dragStartPos = Vector2.zero;
    /// <summary>
    /// Handle grabbed in DragStart; Drag drags that handle when its index is zero or more and moves
    /// the whole area otherwise.
    /// </summary>
    MarkupShape.HandleData lastHandle = new MarkupShape.HandleData();

    /// <summary>
    /// Result of the last UpdateHoveringCursor call, returned again by Hover between throttled
    /// checks.
    /// </summary>
    bool lastCursor;

    /// <summary>
    /// Hover counts timeLeft2UpdateCursor down by frame time and re-checks the cursor only when it
    /// reaches zero, then resets it to 0.2 seconds.
    /// </summary>
    float time2UpdateCursor = 0.2f, timeLeft2UpdateCursor = 0.2f;

    /// <summary>
    /// A passed-in area is shown at once with its selection and outer panels, so it can be edited
    /// without first drawing a new one.
    /// </summary>
    public CropImageMode(MarkupManager manager, MPCropArea existingCrop = null)
    {
        this.manager = manager;
        cropArea = existingCrop;
        if (cropArea != null)
        {
            cropArea.ShowSelection = true;
            cropArea.SetOuterPanelsAlpha(true);
        }
    }
    /// <summary>
    /// Returns true when the drag is taken: when no area exists yet a new one is drawn, otherwise
    /// only a press on a valid handle is accepted.
    /// </summary>
    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        dragStartPos = manager.TransformMouse(mouseFrom);
        if (cropArea == null)
        {
            isCreatingAreaDrag = true;
            // Drag is called at once so the area already exists after the first event, sized by
            // the initial delta.
            Drag(mouseFrom, delta);
            return true;
        }
        else
        {
            lastHandle = cropArea.GetHandle(dragStartPos);
            if (lastHandle.isValid)
            {
                isCreatingAreaDrag = false;
                if (!cropArea.IsRotationHandler(lastHandle.index))
                {
                    // On touch input, except for rotation handles, the target point is pushed 45
                    // units along y before the handle offset is applied.
                    if (UnityEngine.Input.touchCount > 0)
                    {
                        delta.y += 45;
                    }
                }
                // The start point moves back by the handle offset scaled by image width while the
                // end point stays put: mouseFrom (100,100), delta (10,0), offset (0.01,0) and
                // imgWidth 1000 give mouseFrom (90,100) and delta (20,0), still ending at
                // (110,100).
                Vector2 pos = (mouseFrom + delta);
                mouseFrom -= lastHandle.offset * manager.imgWidth;
                delta = pos - mouseFrom;
                Drag(mouseFrom, delta);

                CursorManager.SetCursor(lastHandle.cursor);
                cropArea.ShowIfRotationHandler(lastHandle.index, dragStartPos);

                return true;
            }
        }
        // A press that misses every handle of an existing area is declined.
        return false;
    }
    /// <summary>
    /// Treats mouseFrom as the previous pointer position and mouseFrom plus delta as the current
    /// one, and transforms both through the manager.
    /// </summary>
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        if (isCreatingAreaDrag)
        {
            Vector2 currentPos = manager.TransformMouse(mouseFrom + delta);
            // Start (0,0) and current (0.4,0.2) give center (0.2,0.1) and size (-0.4,-0.2);
            // dragging up or left yields a negative size, which is passed on as is.
            Vector2 center = (dragStartPos + currentPos) / 2;
            Vector2 size = (dragStartPos - currentPos);
            if (cropArea == null)
            {
                // Only the first move of a creating drag builds and registers the area with the
                // manager; later moves reposition it.
                cropArea = new MPCropArea(manager.GetAuxData(), manager.cropPanelPrefab, manager.cropOuterAreaContainer, center, size);
                cropArea.ShowSelection = true;
                cropArea.drawOuterArea = true;
                cropArea.SetOuterPanelsAlpha(true);
                manager.AddCropArea(cropArea);
            }
            else
            {
                cropArea.SetPosition(center, size);
            }
        }
        else
        {
            Vector2 lastPos = manager.TransformMouse(mouseFrom);
            Vector2 currentPos = manager.TransformMouse(mouseFrom + delta);
            // Handles stay hidden for the whole drag and reappear in FinishDrag.
            cropArea.ToggleHandlesVisible(false);
            if (lastHandle.isValid)
            {
                if (lastHandle.index >= 0)
                {
                    cropArea.DragHandle(lastPos, currentPos, lastHandle.index);
                }
                else
                {
                    // A negative handle index means the body was grabbed, so the area shifts by
                    // the difference of the two transformed points.
                    cropArea.Move(currentPos - lastPos);
                }
            }
        }
    }
    public void FinishDrag()
    {
        if (cropArea != null)
        {
            cropArea.OnMouseUp();
            // Image bounds in normalized units, with width 1 and height equal to the aspect ratio;
            // for example a 1600x900 image gives Rect(0,0,1,0.5625).
            Rect rect = new Rect(0,0,1, manager.currentImageRect.height / manager.currentImageRect.width);
            Rect cropRect = new Rect(cropArea.center - cropArea.size*0.5f, cropArea.size);
            Rect newCropRect;
            // If the crop lies wholly outside the image it is reset to cover the full image; on
            // partial overlap it becomes the clamped rect; in any other case it is kept.
            CreateSheetPortManager.eRectIntersection intersection = CreateSheetPortManager.ClampRect_A_by_B(cropRect, rect, out newCropRect);
            if (intersection == CreateSheetPortManager.eRectIntersection.OUTSIDE)
            {
                cropArea.SetPosition(rect.center, rect.size);
            }
            else if (intersection == CreateSheetPortManager.eRectIntersection.PARTIAL)
            {
                cropArea.SetPosition(newCropRect.center, newCropRect.size);
            }
            cropArea.ToggleHandlesVisible(true);
        }
    }

    /// <summary>
    /// Hides only the selection and outer panels; the area itself stays registered with the
    /// manager.
    /// </summary>
    public void OnQuitting()
    {
        if (cropArea != null)
        {
            cropArea.ShowSelection = false;
            cropArea.SetOuterPanelsAlpha(false);
        }
    }

    public void AfterQuit()
    {

    }

    public void OnDeleteMarkup()
    {

    }

    /// <summary>
    /// Zoom is not consumed here: both the gesture and the wheel return false.
    /// </summary>
    public bool ZoomGesture(UnityEngine.Vector2 center, float value) {
        return ZoomWheel(center, value);
    }

    public bool ZoomWheel(UnityEngine.Vector2 center, float value) {
        return false;
    }
    public bool BlockMouseDown(Vector2 mouse) {
        return false;
    }
    /// <summary>
    /// Clicks and double clicks are reported as handled without doing anything.
    /// </summary>
    public bool Click(Vector2 mouse) {
        return true;
    }
    public bool DoubleClick(Vector2 mouse) {
        return true;
    }
    public bool Hover(Vector2 mouse)
    {
        timeLeft2UpdateCursor -= Time.deltaTime;
        if (timeLeft2UpdateCursor <= 0)
        {
            Vector2 transformedMouse = manager.TransformMouse(mouse);
            lastCursor = UpdateHoveringCursor(transformedMouse);
            timeLeft2UpdateCursor = time2UpdateCursor;
        }

        return lastCursor;
    }
    /// <summary>
    /// Unlike Hover, Press refreshes the cursor immediately, bypassing the throttle.
    /// </summary>
    public bool Press(Vector2 mouse) {
        Vector2 transformedMouse = manager.TransformMouse(mouse);
        lastCursor = UpdateHoveringCursor(transformedMouse);

        return lastCursor;
    }

    /// <summary>
    /// Priority: a handle of the area sets its own cursor and is highlighted, a point inside the
    /// area sets the move cursor, and no area at all sets the creating cursor. Returns true only
    /// when a cursor was set.
    /// </summary>
    private bool UpdateHoveringCursor(Vector2 mouseTransformed)
    {
        bool selectedHandlefound = false;
        CursorManager.CURSOR cursor = CursorManager.CURSOR.eNONE;

        if (cropArea != null)
        {
            MarkupShape.HandleData h = cropArea.GetHandle(mouseTransformed);
            if (h.cursor != CursorManager.CURSOR.eNONE)
            {
                cursor = h.cursor;
                selectedHandlefound = true;
                SelectHandle(h);
            }
            else if (cropArea.IsClicked(mouseTransformed))
            {
                cursor = CursorManager.CURSOR.eMOVE;
            }
        }
        else
        {
            cursor = CursorManager.CURSOR.eCREATING;
        }

        // The handle highlight is cleared whenever the pointer is not over a handle.
        if (!selectedHandlefound)
        {
            SelectHandle(null);
        }

        if (cursor != CursorManager.CURSOR.eNONE)
        {
            CursorManager.SetCursor(cursor);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Unhighlights the previous handle and highlights the new one; null simply clears the
    /// highlight.
    /// </summary>
    private void SelectHandle(MarkupShape.HandleData handleData)
    {
        if (selectedHandle != null && selectedHandle.handle != null)
        {
            selectedHandle.handle.ToggleSelection(false);
        }
        selectedHandle = handleData;
        if (selectedHandle != null && selectedHandle.handle != null)
        {
            selectedHandle.handle.ToggleSelection(true);
        }
    }
}
