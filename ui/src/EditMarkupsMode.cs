/*
 * Lets the user select, move, reshape and delete existing markups held in manager.markups, and
 * edit their text. Clicks, drags and hover search that list from last to first, so the last markup
 * in the list wins where shapes overlap. One markup is selected at a time. ChangeSelectedMarkup
 * keeps its handles, selection outline and inspector in step, and ChangeInspector moves the event
 * subscriptions from the old inspector to the new one. Drags save the markup's position before the
 * first move and store a history entry on release, and deletions are written to history before
 * removal.
 */
using UnityEngine;
using markup;

public class EditMarkupsMode : IMarkupMode, ISupportHistoryMode, IGestureHandler {

    MarkupManager manager;
    MarkupShape selectedMarkup;
    MarkupShape.HandleData selectedHandle;
    bool lastCursor;
    /// <summary>
    /// True from a DragStart that takes the drag until FinishDrag; OnQuitting uses it to complete
    /// an interrupted drag.
    /// </summary>
    bool isDragging;

    float time2UpdateCursor = 0.2f, timeLeft2UpdateCursor = 0.2f;

    MarkupShape.HandleData lastHandle = new MarkupShape.HandleData();
    /// <summary>
    /// Its OnDelete and OnWantsToBeClosed events are subscribed only while it is the current
    /// inspector.
    /// </summary>
    IInspector currentInspector;

    public EditMarkupsMode(MarkupManager manager)
    {
        this.manager = manager;
    }
    public bool ZoomGesture(UnityEngine.Vector2 center, float value) {
        return ZoomWheel(center, value);
    }

    public bool ZoomWheel(UnityEngine.Vector2 center, float value) {
        return false;
    }
    /// <summary>
    /// Finishes any open drag first, so its history entry is still saved, and then clears the
    /// cursor, the handle highlight, the selection and the inspector.
    /// </summary>
    public void OnQuitting()
    {
        if (isDragging)
        {
            FinishDrag();
        }
        CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
        SelectHandle(null);
        ChangeSelectedMarkup(null);
        ChangeInspector(null);
    }

    public void AfterQuit()
    {

    }

    public MarkupShape GetSelectedMarkup()
    {
        return selectedMarkup;
    }

    /// <summary>
    /// Unlike OnDeleteMarkup, this path does not record the deletion in history. Null is ignored,
    /// and the selection is cleared first when the shape is the selected one.
    /// </summary>
    public void HistoryDeleteMarkup(MarkupShape shape)
    {
        if( shape == null )
        {
            return;
        }

        if( selectedMarkup != null && selectedMarkup == shape )
        {
            ChangeSelectedMarkup(null);
        }

        manager.RemoveMarkup(shape);
    }

    /// <summary>
    /// The markup is deselected first, which hides its inspector, and the deletion is recorded in
    /// history before the removal.
    /// </summary>
    public void OnDeleteMarkup()
    {
        if( selectedMarkup != null )
        {
            MarkupShape markup = selectedMarkup;
            ChangeSelectedMarkup(null);
            manager.SaveDeletingMarkupHistory(markup);
            manager.RemoveMarkup(markup);
        }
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
    public bool Press(Vector2 mouse) {
        Vector2 transformedMouse = manager.TransformMouse(mouse);
        lastCursor = UpdateHoveringCursor(transformedMouse);
        return lastCursor;
    }
    public bool BlockMouseDown(Vector2 mouse) {
        return false;
    }

    /// <summary>
    /// Searches from the end so the last matching markup is selected; a click on empty space
    /// deselects and returns false.
    /// </summary>
    public bool Click(Vector2 mouse) {
        Vector2 mousePos = manager.TransformMouse(mouse);
        bool markupSelected = false;
        for (int i = manager.markups.Count -1; i >= 0 ; --i)
        {
            MarkupShape markup = manager.markups[i];
            if (markup.IsClicked(mousePos))
            {
                markupSelected = true;
                ChangeSelectedMarkup(markup);
                break;
            }
        }

        if (!markupSelected)
        {
			ChangeSelectedMarkup(null);
        }
        return markupSelected;
    }
    public bool DoubleClick(Vector2 mouse)
    {
        Vector2 transformedMouse = manager.TransformMouse(mouse);
        // The selected markup's text is tried first; otherwise the last markup whose text is hit
        // becomes selected and opens for text editing.
        if (selectedMarkup != null && selectedMarkup.IsClickedOnText(mouse))
        {
            manager.EditMarkupText(selectedMarkup, null, null);
            return true;
        }
        else
        {
            for (int i = manager.markups.Count - 1; i >= 0; --i)
            {
                MarkupShape markup = manager.markups[i];
                if (markup.IsClickedOnText(transformedMouse))
                {
                    ChangeSelectedMarkup(markup);
                    manager.EditMarkupText(markup, null, null);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Two cases are handled. A handle of the selected markup starts a reshape, using the same
    /// offset correction as the crop mode, or any markup body under the pointer is selected and
    /// moved. Returns false when neither applies.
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
                // The position is saved before the first Drag call so that FinishDrag can obtain
                // the change through GetChangePositionData.
                selectedMarkup.SavePositionData();
                if (!selectedMarkup.IsRotationHandler(lastHandle.index))
                {
                    if (UnityEngine.Input.touchCount > 0)
                    {
                        delta.y += 45;
                    }
                }
                Vector2 pos = (fromMouse + delta);
                fromMouse -= lastHandle.offset * manager.imgWidth;
                delta = pos - fromMouse;
                Drag(fromMouse, delta);

                CursorManager.SetCursor(lastHandle.cursor);
                selectedMarkup.ShowIfRotationHandler(lastHandle.index, transformedMouse);
                isDragging = true;
                return true;
            }
        }

        // A fresh HandleData is marked valid so that Drag acts on the newly selected markup; its
        // index then decides between a handle drag and a move.
        lastHandle = new MarkupShape.HandleData();
        for (int i = manager.markups.Count - 1; i >= 0; --i)
        {
            MarkupShape markup = manager.markups[i];
            if (markup.IsClicked(transformedMouse))
            {
                ChangeSelectedMarkup(markup);
                selectedMarkup.SavePositionData();
                lastHandle.isValid = true;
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
            // Render-shape updates and handles are switched off during the drag; FinishDrag
            // switches both back on.
            selectedMarkup.UpdateRenderShape = false;
            selectedMarkup.ToggleHandlesVisible(false);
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

    public void FinishDrag()
    {
        if (selectedMarkup != null)
        {
            MarkupShape.ChangePositionData positionData = selectedMarkup.GetChangePositionData();
            if (positionData != null)
            {
                // A history entry is saved only when GetChangePositionData returns data.
                manager.SaveChangePositionMarkupHistory(selectedMarkup, positionData);
            }
            selectedMarkup.UpdateRenderShape = true;
            selectedMarkup.OnMouseUp();
            selectedMarkup.ToggleHandlesVisible(true);
        }
        isDragging = false;
    }
    /// <summary>
    /// Does nothing when the markup is already selected. select decides whether the new markup
    /// shows its outline and handles, and its inspector comes from CallInspector.
    /// </summary>
    public void ChangeSelectedMarkup(MarkupShape markup, bool select = true)
    {
        if (selectedMarkup == markup)
            return;

        if (selectedMarkup != null)
        {
            selectedMarkup.ToggleHandlesVisible(false);
            selectedMarkup.ShowSelection = false;
        }

        selectedMarkup = markup;
        if (selectedMarkup != null)
        {
            selectedMarkup.ShowSelection = select;
            selectedMarkup.ToggleHandlesVisible(select);
            ChangeInspector(selectedMarkup.CallInspector(manager));
        }
        else
        {
            ChangeInspector(null);
        }
    }
    public void RefreshInspector()
    {
        if (currentInspector != null)
        {
            currentInspector.ForceRefresh();
        }
    }
    /// <summary>
    /// Passing the current inspector again does nothing, so handlers are never subscribed twice.
    /// The old inspector loses its handlers, saves its model's shape properties and is hidden
    /// before the new one is shown and subscribed.
    /// </summary>
    public void ChangeInspector(IInspector inspector)
    {
        if (currentInspector == inspector)
            return;

        if( currentInspector != null )
        {
            currentInspector.OnDelete -= OnDeleteMarkup;
            currentInspector.OnWantsToBeClosed -= InspectorOnWantsToBeClosed;
            if (currentInspector.Model != null)
            {
                currentInspector.Model.SaveShapeProps();
            }
            currentInspector.IsVisible = false;
        }
        currentInspector = inspector;
        if( currentInspector != null )
        {
            currentInspector.IsVisible = true;
            currentInspector.OnWantsToBeClosed += InspectorOnWantsToBeClosed;
            currentInspector.OnDelete += OnDeleteMarkup;
        }
    }

    /// <summary>
    /// Closing the inspector deselects the markup, which in turn hides the inspector through
    /// ChangeInspector(null).
    /// </summary>
    private void InspectorOnWantsToBeClosed()
    {
        ChangeSelectedMarkup(null);
    }

    /// <summary>
    /// Priority: a handle of the selected markup, then the move cursor inside it, then the
    /// can-select cursor over any markup. Returns true only when a cursor was set.
    /// </summary>
    private bool UpdateHoveringCursor(Vector2 mouseTransformed)
    {
        bool selectedHandleFound = false;
        bool isOverMarkup = false;
        CursorManager.CURSOR cursor = CursorManager.CURSOR.eNONE;
        if (selectedMarkup != null)
        {
            MarkupShape.HandleData h = selectedMarkup.GetHandle(mouseTransformed);
            if (h.cursor != CursorManager.CURSOR.eNONE)
            {
                isOverMarkup = true;
                cursor = h.cursor;
                selectedHandleFound = true;
                SelectHandle(h);
            }
            else if (selectedMarkup.IsClicked(mouseTransformed))
            {
                isOverMarkup = true;
                cursor = CursorManager.CURSOR.eMOVE;
            }
        }

        if (!selectedHandleFound)
        {
            SelectHandle(null);
        }

        if (!isOverMarkup)
        {
            for (int i = manager.markups.Count - 1; i >= 0; --i)
            {
                MarkupShape markup = manager.markups[i];
                if (markup.IsClicked(mouseTransformed))
                {
                    cursor = CursorManager.CURSOR.eCAN_SELECT;
                    break;
                }
            }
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
