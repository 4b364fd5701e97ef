/*
 * Edits one MPViewPort passed in at construction: its handles are shown, drags on a handle reshape
 * it or move it by the handle's index, and hover and press set the cursor. No other shape can be
 * selected and no history is recorded. Only drags that start on a handle are taken. The
 * constructor uses the viewport directly, so it must not be null.
 */
using UnityEngine;

public class EditSheetPortMode : IMarkupMode, IGestureHandler {

    CreateSheetPortManager manager;
    MPViewPort selectedMarkup;
    MarkupShape.HandleData selectedHandle;
    bool lastCursor;
    bool isDragging;

    float time2UpdateCursor = 0.2f, timeLeft2UpdateCursor = 0.2f;

    MarkupShape.HandleData lastHandle = new MarkupShape.HandleData();

    public EditSheetPortMode(CreateSheetPortManager manager, MPViewPort markupToSelect)
    {
        this.manager = manager;
        selectedMarkup = markupToSelect;
        selectedMarkup.ShowSelection = true;
        selectedMarkup.ToggleHandlesVisible(true);
    }
    public bool ZoomGesture(UnityEngine.Vector2 center, float value) {
        return ZoomWheel(center, value);
    }

    public bool ZoomWheel(UnityEngine.Vector2 center, float value) {
        return false;
    }
    /// <summary>
    /// Completes any open drag, then clears the cursor and handle highlight and hides the
    /// viewport's handles and selection.
    /// </summary>
    public void OnQuitting()
    {
        if (isDragging)
        {
            FinishDrag();
        }
        CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
        SelectHandle(null);
        selectedMarkup.ToggleHandlesVisible(false);
        selectedMarkup.ShowSelection = false;
    }

    public void AfterQuit()
    {

    }

    public bool Hover(Vector2 mouse) {
        timeLeft2UpdateCursor -= Time.deltaTime;
        if (timeLeft2UpdateCursor <= 0)
        {
            Vector2 transformedMouse = manager.TransformMouse(mouse);
            lastCursor = UpdateHoveringCursor(transformedMouse);
            timeLeft2UpdateCursor = time2UpdateCursor;
        }

        return lastCursor;
    }

    public void OnDeleteMarkup()
    {

    }

    public bool Press(Vector2 mouse) {
        Vector2 transformedMouse = manager.TransformMouse(mouse);
        lastCursor = UpdateHoveringCursor(transformedMouse);
        return lastCursor;
    }
    public bool BlockMouseDown(Vector2 mouse) {
        return false;
    }

    /// <summary>
    /// Click and DoubleClick only report whether the viewport was hit.
    /// </summary>
    public bool Click(Vector2 mouse) {
        Vector2 transformedMouse = manager.TransformMouse(mouse);

        return selectedMarkup.IsClicked(transformedMouse);
    }
    public bool DoubleClick(Vector2 mouse)
    {
        Vector2 transformedMouse = manager.TransformMouse(mouse);

        return selectedMarkup.IsClicked(transformedMouse);
    }

    /// <summary>
    /// Unlike EditMarkupsMode, a press on the body without a handle is declined; the drag is taken
    /// only when GetHandle returns a valid handle.
    /// </summary>
    public bool DragStart(Vector2 fromMouse, Vector2 delta)
    {
        isDragging = false;
        Vector2 transformedMouse = manager.TransformMouse(fromMouse);

        if (selectedMarkup != null)
        {
            lastHandle = selectedMarkup.GetHandle(transformedMouse);
            if (lastHandle.isValid)
            {
                selectedMarkup.SavePositionData();
                if (!selectedMarkup.IsRotationHandler(lastHandle.index))
                {
                    if (UnityEngine.Input.touchCount > 0)
                    {
                        delta.y += 45;
                    }
                }
                Vector2 pos = (fromMouse + delta);
                // Shifts the start back by the handle offset scaled by image width while the end
                // point stays fixed, as in the other modes.
                fromMouse -= lastHandle.offset * manager.imgWidth;
                delta = pos - fromMouse;
                Drag(fromMouse, delta);

                CursorManager.SetCursor(lastHandle.cursor);
                selectedMarkup.ShowIfRotationHandler(lastHandle.index, transformedMouse);
                isDragging = true;
                return true;
            }
        }

        return false;
    }

    public void Drag(Vector2 mousefromMouse, Vector2 delta)
    {
        Vector2 lastPos = manager.TransformMouse(mousefromMouse);
        Vector2 currentPos = manager.TransformMouse(mousefromMouse + delta);
        if (selectedMarkup != null)
        {
            // Handles stay visible here during the drag; only render-shape updates are paused
            // until FinishDrag.
            selectedMarkup.UpdateRenderShape = false;
            if (lastHandle.isValid)
            {
                if (lastHandle.index >= 0)
                {
                    selectedMarkup.DragHandle(lastPos, currentPos, lastHandle.index);
                }
                else
                {
                    selectedMarkup.Move(currentPos - lastPos);
                }
            }
        }
    }

    /// <summary>
    /// No history entry is saved; render-shape updates are resumed and the viewport gets its
    /// mouse-up call.
    /// </summary>
    public void FinishDrag()
    {
        if (selectedMarkup != null)
        {
            selectedMarkup.UpdateRenderShape = true;
            selectedMarkup.OnMouseUp();
        }
        isDragging = false;
    }

    /// <summary>
    /// A handle of the viewport sets its own cursor and is highlighted, and a point inside the
    /// viewport sets the move cursor. Returns true only when a cursor was set.
    /// </summary>
    private bool UpdateHoveringCursor(Vector2 mouseTransformed)
    {
        bool selectedHandlefound = false;
        CursorManager.CURSOR cursor = CursorManager.CURSOR.eNONE;
        if (selectedMarkup != null)
        {
            MarkupShape.HandleData h = selectedMarkup.GetHandle(mouseTransformed);
            if (h.cursor != CursorManager.CURSOR.eNONE)
            {
                cursor = h.cursor;
                selectedHandlefound = true;
                SelectHandle(h);
            }
            else if (selectedMarkup.IsClicked(mouseTransformed))
            {
                cursor = CursorManager.CURSOR.eMOVE;
            }
        }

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
    /// Unhighlights the previous handle and highlights the new one; null clears the highlight.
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
