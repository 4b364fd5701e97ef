/*
 * Keeps an ordered list of marker entries built from the marker components held by Markers2, and
 * drives the scrolling list UI, keyboard navigation and selection for them. A filter marks entries
 * as filtered; the filter result, together with the screen and 3D settings, also decides whether
 * each marker is shown in the scene. One marker can be the selected marker, highlighted WEAK or
 * STRONG, and a background coroutine moves it between the two depending on whether the 3D camera
 * sits at the marker's saved viewpoint. A mode field switches the list between normal, delete,
 * export and multi-edit, each with its own bar and per-entry selection. The class reports changes
 * to other code through its events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ui.common;
using UnityEngine;

public class GUIMarkersList : MonoBehaviour
{
    //---------------------------------Events----------------------------------------
    public event Action deleteDone; 
    public event Action exportDone; 
    public event Action multiSelectStartEdit; 
    public event Action multiSelectCancel; 
    public event Action multiSelectedMarkersChanged; 
    public event Action highlightChanged; 
    public event Action selectedMarkerChanged; 
    /// <summary>
    /// Receives the live markers list itself, not a copy, so handlers see any later changes to it.
    /// </summary>
    public event Action<List<MarkerElement2>> OnListChanged;
    //-------------------------------------------------------------------------------

    private enum eModes
    {
        NORMAL,
        DELETE,
        EXPORT,
        MULTI_EDIT,
    }

    /// <summary>
    /// Shared by reference with viewBuilder in Awake and returned by GetList, so it is only changed
    /// in place (Clear, Insert, RemoveAt) and never reassigned.
    /// </summary>
    private readonly List<MarkerElement2> markers = new List<MarkerElement2>();
    private readonly FilterImpl<MarkerElement2> filter = new FilterImpl<MarkerElement2>();
    /// <summary>
    /// Fixed row height in pixels. ScrollTo uses it both to find a row's offset and to size the
    /// bottom margin when scrolling.
    /// </summary>
    private const float itemHeight = 96f;
    private const float elemHeight = itemHeight;
    /// <summary>
    /// Frame number and component of the last single click, used by OnMarkerAreaClicked to detect a
    /// double click.
    /// </summary>
    private int lastFrameCountClick;
    private MarkerComponent lastMarkerClick;
    /// <summary>
    /// Only one mode is active at a time. The Is*Mode checks decide how new entries are styled and
    /// whether the selection counter and shift-range selection are used.
    /// </summary>
    private eModes currentMode = eModes.NORMAL;

    [SerializeField]
    private iGUI.iGUIElement container;
    [SerializeField]
    private iGUI.iGUIElement barDeleteMarkers;
    [SerializeField]
    private iGUI.iGUIElement barExportSelectMarkers;
    [SerializeField]
    private iGUI.iGUIElement barMultiSelectMarkers;
    [SerializeField]
    private iGUI.iGUIElement searchBar;
    [SerializeField]
    private iGUI.iGUIElement selectedCountLabel;
    [SerializeField]
    private MarkerListViewBuilder viewBuilder;
    [SerializeField]
    private iGUI.iGUIScrollView scrollView;
    [SerializeField]
    private iGUI.iGUILabel noElementsLabel;
    [SerializeField]
    private Element exportDoneButton;
    [SerializeField]
    private Element exportUnselectButton;
    [SerializeField]
    private Element exportCancelButton;
    [SerializeField]
    private Element multiSelectStartEditButton;
    [SerializeField]
    private Element multiSelectPickAllButton;
    [SerializeField]
    private Element multiSelectCancelButton;
    [SerializeField]
    private Element blockArea;
    [SerializeField]
    private Element deleteSelectedButton;
    [SerializeField]
    private Element deleteCancelButton;
    [SerializeField]
    private Element deleteSelectAllButton;
    [SerializeField]
    private Element issuesIsLoadingIndicator;
    [SerializeField]
    private ArrowsHotkey arrowsHotkeys;


    public MarkerElement2 selectedMarker { get; private set; }

    public List<MarkerElement2> GetList()
    {
        return markers;
    }
    
    public void ToggleVisibility(bool visible)
    {
        container.setEnabled(visible);
    }

    private void Awake()
    {
        // Links the list before anything fills it, so the view builder works on the same instance
        // that later methods change.
        viewBuilder.LinkList(markers);
        aux.Singleton<SceneLoader>.Instance.SceneClosed += OnBeforeSceneUnload;
        exportDoneButton.clickCallback += OnExportDoneClicked;
        exportUnselectButton.clickCallback += OnExportUnselectClicked;
        exportCancelButton.clickCallback += OnExportCancelClicked;
        deleteCancelButton.clickCallback += OnDeleteCancel;
        deleteSelectedButton.clickCallback += DeleteSelected;
        deleteSelectAllButton.clickCallback += HandleDeleteSelectAll;
        multiSelectPickAllButton.clickCallback += OnMultiSelectPickAllClicked;
        multiSelectStartEditButton.clickCallback += OnMultiSelectStartEdit;
        multiSelectCancelButton.clickCallback += OnMultiSelectCancelClicked;
        filter.OnFilterChanged += OnFilterChanged;
        aux.Singleton<Markers2>.Instance.refreshMarkersVisibility += RefreshMarkersVisibility;
        blockArea.clickCallback += () => {};
        // The highlight polling coroutine runs for the whole life of this component.
        StartCoroutine(CheckThatUserStillInMarkerPosition());
        arrowsHotkeys.Init(HandleArrow, CanUseHotkeys);
        // After each remote list sync, the loading indicator and empty label are re-evaluated,
        // because RefreshNoElementsLabel depends on IsSyncingList.
        vim.Marker.api.OnSyncList += (amazon.lib.ResultInfo arg1, int arg2) => RefreshNoElementsLabel();
    }

    /// <summary>
    /// Arrow hotkeys work only while the issue screen and this list are visible and the block
    /// overlay is off.
    /// </summary>
    private bool CanUseHotkeys()
    {
        return aux.Singleton<IssueTrackerScreen>.Instance.Visible && iGUIHelper.IsVisible(container) && !blockArea.enabled;  
    }

    /// <summary>
    /// Moves the selection to the next (down) or previous (up) entry that is not filtered, skipping
    /// hidden ones. Example: with [A, B(filtered), C] and A selected, down searches from index 1,
    /// finds C at 2 and selects it. Up from A at index 0 does nothing. With no selection, or a
    /// selection that is no longer in the list, down picks the first visible entry and up picks the
    /// last.
    /// </summary>
    private void HandleArrow(bool down)
    {
        Predicate<MarkerElement2> filterPredicate = m => !m.isFiltered;
        MarkerElement2 targetMarker = null;
        if (selectedMarker == null)
        {
            if (down)
            {
                targetMarker = markers.Find(filterPredicate);
            }
            else
            {
                targetMarker = markers.FindLast(filterPredicate);         
            }
        }
        else
        {
            int targetIdx = markers.FindIndex(m => m == selectedMarker);
            if (targetIdx >= 0)
            {
                int newTargetIdx = -1;
                if (down)
                {
                    newTargetIdx = markers.FindIndex(targetIdx+1, filterPredicate);
                }
                else
                {
                    if (targetIdx > 0)
                    {
                        // FindLastIndex searches backwards from the given start, so this returns
                        // the nearest visible entry above the current one.
                        newTargetIdx = markers.FindLastIndex(targetIdx-1, filterPredicate);
                    }
                }

                if (newTargetIdx >= 0)
                {
                    targetMarker = markers[newTargetIdx];            
                }
            }
            else
            {
                if (down)
                {
                    targetMarker = markers.Find(filterPredicate);
                }
                else
                {
                    targetMarker = markers.FindLast(filterPredicate);
                }
            }       
        }

        if (targetMarker != null)
        {
            // Selection goes through Markers2 rather than SelectMarker directly, so the scene side
            // reacts the same way as for a mouse click.
            aux.Singleton<Markers2>.Instance.MarkerClickedInGUI(targetMarker.markerComponent);
        }
    }

    /// <summary>
    /// The block overlay also turns off hotkeys through CanUseHotkeys. refreshRect relayouts the
    /// container after the overlay changes.
    /// </summary>
    public void ToggleBlock(bool blocked)
    {
        blockArea.setEnabled(blocked);
        container.refreshRect();
    }

    public void AddFilter(FilterRequest<MarkerElement2> request)
    {
        filter.ConnectRequest(request);
    }

    public void RemoveFilter(FilterRequest<MarkerElement2> request)
    {
        filter.DisconnectRequest(request);
    }

    /// <summary>
    /// Clear also clears the selection, so a rebuild always ends by selecting the first visible
    /// entry. CreateMarker skips duplicate GUIDs, so components that share a GUID produce a single
    /// entry.
    /// </summary>
    public void RebuildList()
    {
        Clear();

        List<MarkerComponent> current = aux.Singleton<Markers2>.Instance.markers;
        for (int i = 0; i < current.Count; i++)
        {
            MarkerElement2 element = CreateMarker(current[i]);
            if (element != null)
            {
                markers.Add(element);
            }
        }
        
        SortMarkers();
        RefreshNoElementsLabel();
        
        FireListChanged();

        if (selectedMarker == null)
        {
            SelectFirstMarker();
        }
    }

    /// <summary>
    /// Marks the view dirty so it redraws from the shared list, then notifies listeners.
    /// </summary>
    private void FireListChanged()
    {
        viewBuilder.SetDirty();
        if (OnListChanged != null)
        {
            OnListChanged(markers);
        }
    }

    /// <summary>
    /// Matches entries by data GUID instead of by component reference, so only entries whose
    /// markers appear in pmarkers have their visibility recomputed.
    /// </summary>
    private void RefreshMarkersVisibility(List<MarkerComponent> pmarkers)
    {
        var toRefresh = markers.FindAll(m => pmarkers.Exists(m2 => m2.data.GUID == m.markerComponent.data.GUID));
        RefreshVisibility(toRefresh);
        RefreshNoElementsLabel();
        FireListChanged();
    }

    private void OnFilterChanged()
    {
        RefreshVisibility(markers);
        RefreshNoElementsLabel();
        FireListChanged ();
    }
    
    /// <summary>
    /// Decides among three states. If entries exist but all are filtered, the label shows the
    /// current filter text. If there are no entries and a sync is still running, only the loading
    /// indicator shows. If there are no entries and no sync, the label shows the no-issues text.
    /// When any entry is visible, both are hidden. The layout is refreshed only when one of the two
    /// enabled flags actually changed.
    /// </summary>
    private void RefreshNoElementsLabel()
    {
        bool oldNoElementsValue = noElementsLabel.enabled;
        bool oldIsLoadingValue = issuesIsLoadingIndicator.enabled;

        bool noElements = !markers.Any() || markers.TrueForAll(m => m.isFiltered);

        bool stillLoadingIssues = vim.Marker.api.IsSyncingList();
        if (noElements)
        {
            if (markers.Any())
            {
                noElementsLabel.label.text = aux.Singleton<GUIMarkers>.Instance.GetFiltersString();
                noElementsLabel.setEnabled(true);
                issuesIsLoadingIndicator.setEnabled(false);
            }
            else if (stillLoadingIssues)
            {
                issuesIsLoadingIndicator.setEnabled(true);
                noElementsLabel.setEnabled(false);
            }
            else
            {
                noElementsLabel.label.text = aux.UserText.ThereAreNoIssues;
                noElementsLabel.setEnabled(true);
                issuesIsLoadingIndicator.setEnabled(false);
            }
        }
        else
        {
            issuesIsLoadingIndicator.setEnabled(false);
            noElementsLabel.setEnabled(false);
        }

        if (oldNoElementsValue != noElementsLabel.enabled || oldIsLoadingValue != issuesIsLoadingIndicator.enabled)
            container.refreshRect();
    }

    /// <summary>
    /// Applies the filter to each given entry, shows or hides its scene marker, and stores the
    /// result in isFiltered. Returns without changing anything if Markers2 has no instance.
    /// </summary>
    private void RefreshVisibility(List<MarkerElement2> pmarkers)
    {
        if (aux.Singleton<Markers2>.Instance == null)
        {
            return;
        }

        bool screenVisible = aux.Singleton<IssueTrackerScreen>.Instance.Visible;
        bool showIn3D = aux.Singleton<SettingsService>.Instance.CurrentSettings.ShowIssueBubblesIn3D;
        // When the issue screen is hidden and 3D bubbles are off, every given marker is hidden in
        // the scene, but isFiltered is left untouched, so the list keeps its filter state for when
        // the screen returns.
        if (!screenVisible && !showIn3D)
        {
            aux.Singleton<Markers2>.Instance.ToggleMarkersVisible(pmarkers.ConvertAll(m => m.markerComponent), false);
        }
        else
        {
            foreach (var element in pmarkers)
            {
                bool visible = filter.PassFilter(element);
                aux.Singleton<Markers2>.Instance.ToggleMarkerVisible(element.markerComponent, visible);
                element.isFiltered = !visible;
            }
        }

        RefreshSelectedLabelText();
    }

    /// <summary>
    /// Resets the scroll to the top when a scene closes.
    /// </summary>
    private void OnBeforeSceneUnload(string name)
    {
        scrollView.scrollPosition = Vector2.zero;
    }

    /// <summary>
    /// Every 0.4 seconds, compares the 3D camera with the selected marker's saved camera. A match
    /// promotes a WEAK highlight to STRONG, and leaving the viewpoint demotes STRONG back to WEAK.
    /// A NONE highlight is never changed here, and highlightChanged fires only on a real
    /// transition.
    /// </summary>
    private IEnumerator CheckThatUserStillInMarkerPosition()
    {
        float checkTime = 0.4f;
        while (true)
        {
            if (SceneBuilder2.Instance != null &&
                selectedMarker != null && selectedMarker.markerComponent != null &&
                aux.UnityHelpers.Camera3d != null)
            {
                Transform camera3DTransform = aux.UnityHelpers.Camera3d.transform;
                vim.Marker.CameraTransform markerCamera = selectedMarker.markerComponent.data.Camera;

                float epsilon = 0.0001f;

                if (markerCamera != null)
                {
                    var positionDif = camera3DTransform.position - aux.TypeHelper.ToV3(markerCamera.Position);
                    var forwardDif = camera3DTransform.forward - aux.TypeHelper.ToV3(markerCamera.Forward);

                    // Position counts as matching only when every axis differs by less than
                    // epsilon.
                    bool samePosition = Mathf.Abs(positionDif.x) < epsilon && Mathf.Abs(positionDif.y) < epsilon && Mathf.Abs(positionDif.z) < epsilon;

                    // If the saved view looks nearly straight up or down, the direction check is
                    // skipped and only the position has to match.
                    bool upRangeDot = Mathf.Abs(Vector3.Dot(aux.TypeHelper.ToV3(markerCamera.Forward), Vector3.up)) > 0.864; //about 30 grad
                    bool sameForward = upRangeDot || (Mathf.Abs(forwardDif.x) < epsilon && Mathf.Abs(forwardDif.y) < epsilon && Mathf.Abs(forwardDif.z) < epsilon);

                    if (samePosition && sameForward != false)
                    {
                        if (selectedMarker.highlight == MarkerElement2.eHighlight.WEAK)
                        {
                            selectedMarker.SetHighlight(MarkerElement2.eHighlight.STRONG);

							if (highlightChanged != null)
							{
								highlightChanged();
							}
                        }
                    }
                    else
                    {
                        if (selectedMarker.highlight == MarkerElement2.eHighlight.STRONG)
                        {
                            selectedMarker.SetHighlight(MarkerElement2.eHighlight.WEAK);

							if (highlightChanged != null)
							{
								highlightChanged();
							}
                        }
                    }
                }
            }

            yield return new WaitForSeconds(checkTime);
        }
    }

    /// <summary>
    /// Updates the "selected of visible" counter only in delete, export or multi-edit mode.
    /// Filtered entries count toward neither number. Example: five visible entries, two of them
    /// selected, plus a selected filtered one gives selCount 2 and visibleCount 5.
    /// </summary>
    private void RefreshSelectedLabelText()
    {
        int selCount = 0;
        int visibleCount = 0;

        if (IsInExportMode() || IsInDeleteMode() || IsInMultiSelectMode())
        {
            foreach (MarkerElement2 m in markers)
            {
                if (!m.isFiltered)
                {
                    visibleCount++;

                    if (m.IsSelected())
                    {
                        selCount++;
                    }
                }
            }

            selectedCountLabel.label.text = String.Format(aux.UserText.SelectedOf, selCount, visibleCount);
        }
    }

    /// <summary>
    /// Treats a second click on the same component in the very next frame as a double click. That
    /// path returns before updating the stored frame and component, and it skips the single-click
    /// call to Markers2.
    /// </summary>
    private void OnMarkerAreaClicked(MarkerElement2 marker)
    {
        if (lastMarkerClick == marker.markerComponent)
        {
            int delta = Time.frameCount - lastFrameCountClick;
            if (delta == 1)
            {
                HandleonAreaDoubleClicked(marker);
                return;
            }
        }

        lastFrameCountClick = Time.frameCount;
        lastMarkerClick = marker.markerComponent;

        aux.Singleton<Markers2>.Instance.MarkerClickedInGUI(marker.markerComponent);
    }

    private void HandleonAreaDoubleClicked(MarkerElement2 marker)
    {
        aux.Singleton<Markers2>.Instance.MarkerDoubleClickedInGUI(marker.markerComponent);
    }

    private void OnMarkerArrowClick(MarkerElement2 marker)
    {
        aux.Singleton<Markers2>.Instance.MarkerArrowClickedInGUI(marker.markerComponent);
    }

    /// <summary>
    /// Compares by component reference, not by GUID.
    /// </summary>
    public bool Contains(MarkerComponent comp)
    {
        int idx = markers.FindIndex(m => m.markerComponent == comp);
        return idx >= 0;
    }

    public void HandleCommentsReaded(MarkerComponent comp)
    {
        var foundMarkerEl = FindBy(comp);
        if (foundMarkerEl != null)
        {
            foundMarkerEl.Refresh(comp);			
        }
    }

    /// <summary>
    /// Each found entry has its view removed before it leaves the list, so the builder never holds
    /// a view for a removed entry. Components not in the list are ignored. The selection is cleared
    /// and events fire once, after the whole batch.
    /// </summary>
    public void DeleteMarkers(List<MarkerComponent> comps)
    {
        bool removedWasSelected = false;
        bool removedWasMultySelected = false;

        foreach (var comp in comps)
        {
            int idx = markers.FindIndex(m => m.markerComponent == comp);
            if (idx >= 0)
            {
                MarkerElement2 el = markers[idx];
                viewBuilder.RemoveView(el);
                if (selectedMarker == el)
                {
                    removedWasSelected = true;
                }
                
                // The multi-select change event is raised only when a removed entry was selected
                // in multi-edit mode.
                if (IsInMultiSelectMode() && el.IsSelected())
                {
                    removedWasMultySelected = true;
                }

                markers.RemoveAt(idx);
            }
        }
        
        if (removedWasSelected)
        {
            ClearSelectedMarker();
        }
        
        RefreshNoElementsLabel();
        
        FireListChanged();
        if (removedWasMultySelected && multiSelectedMarkersChanged != null)
        {
            multiSelectedMarkersChanged();
        }

        RefreshSelectedLabelText();
    }

    /// <summary>
    /// Weakly selects the nearest visible entry below the current one that is not in
    /// excludeMarkers, and falls back to the nearest one above. Example: with [A, B, C], B selected
    /// and C excluded, nothing qualifies below, so the backward search from index 0 picks A. If
    /// nothing qualifies anywhere, the selection stays as it is.
    /// </summary>
    public void SelectNextMarkerWeakly(List<MarkerComponent> excludeMarkers)
    {
        Predicate<MarkerElement2> obeyFilter = m => !m.isFiltered && !excludeMarkers.Contains(m.markerComponent);

        MarkerElement2 targetMarker = null;
        if (selectedMarker == null)
        {
            targetMarker = markers.Find(obeyFilter);
        }
        else
        {
            int selIdx = markers.FindIndex(m => m == selectedMarker);
            if (selIdx >= 0)
            {
                int newIdx = markers.FindIndex(selIdx + 1, obeyFilter);
                if (newIdx >= 0)
                {
                    targetMarker = markers[newIdx];
                }
                else
                {
                    if (selIdx > 0) //вниз нет, проверяем вверх
                    {
                        int newIdx2 = markers.FindLastIndex(selIdx - 1, obeyFilter);
                        if (newIdx2 >= 0)
                        {
                            targetMarker = markers[newIdx2];
                        }
                    }
                }
            }
            else
            {
                targetMarker = markers.Find(obeyFilter);
            }
        }

        if (targetMarker != null)
        {
            SelectMarker(targetMarker, MarkerElement2.eHighlight.WEAK);
        }
    }

    /// <summary>
    /// Updates the entry's content, then re-applies the filter to it alone. listeners are told only
    /// if the entry's filtered state flipped.
    /// </summary>
    public void HandleMarkerChanged(MarkerComponent comp)
    {
        var foundMarkerEl = FindBy(comp);
        if (foundMarkerEl != null)
        {
            foundMarkerEl.Refresh(comp);

            bool lastFiltered = foundMarkerEl.isFiltered;
            RefreshVisibility(new List<MarkerElement2>() { foundMarkerEl });
            RefreshNoElementsLabel();

            if (lastFiltered != foundMarkerEl.isFiltered)
            {
                FireListChanged();
            }
        }
    }

    private void OnMarkerSelectClick(MarkerElement2 marker, bool isSelected)
    {
        RefreshSelectedLabelText();

        if (IsInMultiSelectMode() && multiSelectedMarkersChanged != null)
        {
            multiSelectedMarkersChanged();
        }
    }

    /// <summary>
    /// Hidden entries are excluded even if they are selected, so delete and export act only on what
    /// the user can see.
    /// </summary>
    public List<MarkerElement2> GetSelected()
    {
        return markers.FindAll(m => !m.isFiltered && m.IsSelected());
    }

    public bool IsInDeleteMode()
    {
        return currentMode == eModes.DELETE;
    }

    /// <summary>
    /// Switches every entry to its delete-state view and replaces the search bar with the selection
    /// counter.
    /// </summary>
    public void ShowDeleteView()
    {
        currentMode = eModes.DELETE;
        barDeleteMarkers.setEnabled(true);
        barDeleteMarkers.container.refreshRect();

        selectedCountLabel.setEnabled(true);
        searchBar.setEnabled(false);

        markers.ForEach(m => m.RefreshState(MarkerElement2.State.DELETE));

        RefreshSelectedLabelText();
    }

    /// <summary>
    /// The guard makes this a no-op outside delete mode, so the normal-state reset runs only when
    /// leaving delete mode.
    /// </summary>
    public void HideDeleteView()
    {
        if (IsInDeleteMode() == false)
        {
            return;
        }

        currentMode = eModes.NORMAL;

        markers.ForEach(m => m.RefreshState(MarkerElement2.State.NORMAL));

        selectedCountLabel.setEnabled(false);
        searchBar.setEnabled(true);

        barDeleteMarkers.setEnabled(false);
    }

    private void HandleDeleteSelectAll()
    {
        markers.ForEach(m => m.ToggleSelectForDelete(true));
        RefreshSelectedLabelText();
    }

    private void OnDeleteCancel()
    {
        if (deleteDone != null)
        {
            deleteDone();
        }
    }

    /// <summary>
    /// Takes the selection when the button is clicked. The confirmation handler deletes through
    /// Markers2 only on ok, and raises deleteDone in both cases. With nothing selected, no dialog
    /// is shown and deleteDone is raised at once.
    /// </summary>
    private void DeleteSelected()
    {
        var list = GetSelected();
        Action<bool> handler = ok =>
        {
            if (ok)
            {
                List<MarkerComponent> comps = list.ConvertAll(m => m.markerComponent);
                aux.Singleton<Markers2>.Instance.DeleteMarkers(comps);
            }

            if (deleteDone != null)
            {
                deleteDone();
            }
        };

        if (list.Count > 0)
        {
            string question = String.Format(aux.UserText.DeleteIssues, list.Count);
            aux.Singleton<MessageBoxWindow>.Instance.ShowConfirmation(question, handler);
        }
        else
        {
            if (deleteDone != null)
            {
                deleteDone();
            }
        }
    }

    public bool IsInMultiSelectMode()
    {
        return currentMode == eModes.MULTI_EDIT;
    }

    /// <summary>
    /// Enters multi-edit with every entry unselected, unlike export mode, which starts with all
    /// entries selected.
    /// </summary>
    public void ShowMultiSelectView()
    {
        currentMode = eModes.MULTI_EDIT;

        selectedCountLabel.setEnabled(true);
        barMultiSelectMarkers.setEnabled(true);
        searchBar.setEnabled(false);
        barMultiSelectMarkers.container.refreshRect();

        markers.ForEach(m => m.ToggleMultiSelect(false));

        RefreshSelectedLabelText();
    }

    public void HideMultiSelectView()
    {
        if (IsInMultiSelectMode() == false)
        {
            return;
        }

        currentMode = eModes.NORMAL;

        markers.ForEach(m => m.RefreshState(MarkerElement2.State.NORMAL));

        barMultiSelectMarkers.setEnabled(false);
        selectedCountLabel.setEnabled(false);
        searchBar.setEnabled(true);
    }

    public void ToggleMultiSelectBar(bool visible)
    {
        barMultiSelectMarkers.setEnabled(visible);
        barMultiSelectMarkers.container.refreshRect();
    }

    /// <summary>
    /// Selects every entry, filtered ones included. Filtered entries are still left out of the
    /// counter and of GetSelected.
    /// </summary>
    private void OnMultiSelectPickAllClicked()
    {
        markers.ForEach(m => m.ToggleMultiSelect(true));

        if (multiSelectedMarkersChanged != null)
        {
            multiSelectedMarkersChanged();
        }

        RefreshSelectedLabelText();
    }

    private void OnMultiSelectStartEdit()
    {
        if (multiSelectStartEdit != null)
        {
            multiSelectStartEdit();
        }
    }

    private void OnMultiSelectCancelClicked()
    {
        if (multiSelectCancel != null)
        {
            multiSelectCancel();
        }
    }

    public bool IsInExportMode()
    {
        return currentMode == eModes.EXPORT;
    }

    /// <summary>
    /// Export starts with every entry marked for export.
    /// </summary>
    public void ShowExportView()
    {
        currentMode = eModes.EXPORT;
        selectedCountLabel.setEnabled(true);

        barExportSelectMarkers.setEnabled(true);
        searchBar.setEnabled(false);
        barExportSelectMarkers.container.refreshRect();

        markers.ForEach(m => m.ToggleSelectForExport(true));

        RefreshSelectedLabelText();
    }

    public void HideExportView()
    {
        if (IsInExportMode() == false)
        {
            return;
        }

        currentMode = eModes.NORMAL;

        markers.ForEach(m => m.RefreshState(MarkerElement2.State.NORMAL));
        barExportSelectMarkers.setEnabled(false);
        selectedCountLabel.setEnabled(false);
        searchBar.setEnabled(true);
    }

    private void OnExportDoneClicked()
    {
        if (exportDone != null)
        {
            exportDone();
        }

        RefreshSelectedLabelText();
    }

    private void OnExportUnselectClicked()
    {
        markers.ForEach(m => m.ToggleSelectForExport(false));
        RefreshSelectedLabelText();
    }

    /// <summary>
    /// Unselects everything before raising exportDone, so listeners see an empty export selection
    /// on cancel.
    /// </summary>
    private void OnExportCancelClicked()
    {
        OnExportUnselectClicked();
        OnExportDoneClicked();
    }

    /// <summary>
    /// Clears views before the list and then drops the selection. After this, selectedMarker is
    /// null.
    /// </summary>
    private void Clear()
    {
        viewBuilder.Clear();
        markers.Clear();

        ClearSelectedMarker();
    }

    /// <summary>
    /// Inserts each new entry at its sorted position. BinarySearch needs the list to be ordered
    /// under the same comparer. A negative result is the complement of the insertion point, so -3
    /// becomes index 2, while a match inserts in front of the equal entry. New entries then take
    /// the visual state of the current mode.
    /// </summary>
    public void AddNewMarkers(List<MarkerComponent> markerComps)
    {
        var comparer = new MarkersHelper.MarkerComparer();

        foreach (var markerComp in markerComps)
        {
            MarkerElement2 el = CreateMarker(markerComp);
            if (el == null)
            {
                continue;
            }

            int idx = markers.BinarySearch(el, comparer);
            if (idx < 0)
            {
                idx = ~idx;
                markers.Insert(idx, el);
            }
            else
            {
                markers.Insert(idx, el);
            }

            if (IsInExportMode())
            {
                el.RefreshState(MarkerElement2.State.SELECT);
            }

            if (IsInDeleteMode())
            {
                el.RefreshState(MarkerElement2.State.DELETE);
            }

            if (IsInMultiSelectMode())
            {
                el.RefreshState(MarkerElement2.State.MULTI_SELECT);
            }
        }

        RefreshNoElementsLabel();

        FireListChanged();
        
        if (selectedMarker == null)
        {
            SelectFirstMarker();
        }
    }

    /// <summary>
    /// Returns null for a component whose GUID already has an entry. Otherwise it wires the entry's
    /// callbacks and applies the filter to it before the caller inserts it, so isFiltered is
    /// already correct on insertion.
    /// </summary>
    private MarkerElement2 CreateMarker(MarkerComponent markerComp)
    {
        if (markers.Exists(m => m.markerComponent.data.GUID == markerComp.data.GUID))
        {
            return null;
        }

        MarkerElement2 el = new MarkerElement2(markerComp);
        el.onArrow += OnMarkerArrowClick;
        el.onSelect += OnMarkerSelectClick;
        el.onAreaClicked += OnMarkerAreaClicked;
        el.onAreaSelectShiftClicked += HandleAreaSelectShiftClicked;
        el.onAreaDoubleClicked += HandleonAreaDoubleClicked;

        List<MarkerElement2> one = new List<MarkerElement2>();
        one.Add(el);

        RefreshVisibility(one);

        return el;
    }

    /// <summary>
    /// Selects the range between the current selection and the clicked entry using the current
    /// mode's select action, skipping filtered entries. With no selection, or a filtered one, the
    /// range starts at index 0. Example: clicking index 4 with index 1 selected selects the visible
    /// entries at 1 to 4. If the selected entry is not found, FindIndex gives -1 and nothing is
    /// selected.
    /// </summary>
    private void HandleAreaSelectShiftClicked(MarkerElement2 clickedMarker)
    {
        if (IsInDeleteMode() || IsInExportMode() || IsInMultiSelectMode())
        {
            Action<MarkerElement2> selectAction = m => { };
            if (IsInDeleteMode())
            {
                selectAction = m => m.ToggleSelectForDelete(true);
            }
            else if (IsInExportMode())
            {
                selectAction = m => m.ToggleSelectForExport(true);
            }
            else if (IsInMultiSelectMode())
            {
                selectAction = m => m.ToggleMultiSelect(true);
            }

            int selectedMarkerIdx = selectedMarker == null || selectedMarker.isFiltered ? 0 : markers.FindIndex(m => m == selectedMarker);
            int clickedMarkerIdx = markers.FindIndex(m => m == clickedMarker);
            if (selectedMarkerIdx >= 0 && clickedMarkerIdx >= 0)
            {
                int start = Math.Min(selectedMarkerIdx, clickedMarkerIdx);
                int end = Math.Max(selectedMarkerIdx, clickedMarkerIdx);

                for (int i = start; i <= end; i++)
                {
                    if (markers[i].isFiltered == false)
                    {
                        selectAction(markers[i]);
                    }
                }

                RefreshSelectedLabelText();
            }
        }

        if (IsInMultiSelectMode() && multiSelectedMarkersChanged != null)
        {
            multiSelectedMarkersChanged();
        }
    }

    /// <summary>
    /// Sorts with MarkersHelper.MarkerCompare and notifies the view, since the order of rows
    /// changed.
    /// </summary>
    public void SortMarkers()
    {
        markers.Sort(MarkersHelper.MarkerCompare);
        FireListChanged();
    }

    /// <summary>
    /// Selects the first visible entry with a WEAK highlight. Does nothing if all entries are
    /// filtered or the list is empty.
    /// </summary>
    public void SelectFirstMarker()
    {
        if (markers.Any() == false)
        {
            return;
        }

        MarkerElement2 target = markers.Find(m => !m.isFiltered);
        if (target != null)
        {
            SelectMarker(target, MarkerElement2.eHighlight.WEAK);
        }
    }

    /// <summary>
    /// An entry already highlighted STRONG is left alone, so this call cannot downgrade it.
    /// </summary>
    public void SelectMarkerWeakIfNotStrong(MarkerComponent comp)
    {
        MarkerElement2 markerElement = FindBy(comp);
        if (markerElement != null)
        {
            if (markerElement.highlight == MarkerElement2.eHighlight.STRONG)
            {
                return;
            }

            SelectMarker(markerElement, MarkerElement2.eHighlight.WEAK);    
        }
    }

    /// <summary>
    /// A null or unknown component makes FindBy return null, which clears the current selection.
    /// </summary>
    public void SelectMarker(MarkerComponent comp, MarkerElement2.eHighlight highlight)
    {
        MarkerElement2 markerElement = FindBy(comp);
        SelectMarker(markerElement, highlight);
    }

    public void ClearSelectedMarker()
    {
        MarkerElement2 markerElement = null;
        SelectMarker(markerElement, MarkerElement2.eHighlight.NONE);
    }

    /// <summary>
    /// Removes the old highlight first so that only one entry is ever highlighted. For a non-null
    /// entry it then syncs its comments, turns on fly mode if STRONG, and scrolls to it.
    /// selectedMarkerChanged and highlightChanged fire even when the selection is cleared.
    /// </summary>
    private void SelectMarker(MarkerElement2 marker, MarkerElement2.eHighlight highlight)
    {
        if(selectedMarker != null) {
            selectedMarker.SetHighlight(MarkerElement2.eHighlight.NONE);
        }
        
        selectedMarker = marker;
        
		if(selectedMarker != null) {
            selectedMarker.SetHighlight(highlight);
            aux.Singleton<Markers2>.Instance.SyncComments(selectedMarker.markerComponent.data, null);

            if (highlight == MarkerElement2.eHighlight.STRONG)
			{
                aux.Singleton<FeaturesHlp>.Instance.FlyMode = true;
			}

            ScrollTo(selectedMarker);
		}

		if (selectedMarkerChanged != null)
		{
			selectedMarkerChanged();
		}

		if (highlightChanged != null)
		{
			highlightChanged();
		}
    }

    /// <summary>
    /// Finds the row offset as the count of visible entries before the marker times the row height.
    /// It scrolls up if the row is above the view, and scrolls down just far enough to show the
    /// whole row if it is below. Example: view height 400, scroll 0 and row offset 384 is past 304,
    /// so it scrolls to 384 - 400 + 96 = 80. Filtered markers have no row and are skipped.
    /// </summary>
    private void ScrollTo(MarkerElement2 marker)
    {
        if (marker.isFiltered)
        {
            return;
        }

        float pos = 0f;
        bool wasFound = false;
        for (int k = 0; k < markers.Count; k++)
        {
            if (markers[k] == marker)
            {
                wasFound = true;
                break;
            }
            if (!markers[k].isFiltered)
            {
                pos += elemHeight;    
            }
        }
        
        if (wasFound)
        {
            Rect visiblePart = scrollView.getAbsoluteRectNonScaled();
            float top = pos;
            float tt = scrollView.scrollPosition.y;
            if (top < tt)
            {
                scrollView.scrollTo(new Vector2(0, top), 0.1f);
            }
            else
            {
                if (top > (tt + visiblePart.height - itemHeight)) {
                    scrollView.scrollTo(new Vector2(0, top - visiblePart.height + itemHeight), 0.1f);
                }
            }
        }
    }

    /// <summary>
    /// Returns null for a null component or one without an entry, matching by reference.
    /// </summary>
    private MarkerElement2 FindBy(MarkerComponent comp)
    {
        if (comp == null)
        {
            return null;
        }
        return markers.Where(m => m.markerComponent == comp).FirstOrDefault();
    }
}
