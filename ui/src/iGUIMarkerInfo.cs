/*
 * Shows marker details in a panel that switches between a single-marker view and a multi-marker
 * view. iGUIMarkerInfo owns both views and keeps a reference to whichever one is current in
 * guiCurrent. Clicks and edit-panel results from the shared MarkerInfoGuiElements are passed
 * through to that current view. iGUIMarkerInfoBase holds the logic both views share: read-only
 * state worked out from permissions, the swap between the info area and one edit panel at a time,
 * and the scroll height. Start sets the single view before any of the forwarded handlers can run.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using iGUI;
using vim;
using ralveto;

/// <summary>
/// Routes panel calls to the current view. Every handler here reads guiCurrent when the call
/// arrives, not when it was subscribed, so a view switch takes effect for all of them at once.
/// </summary>
[RequireComponent(typeof(iGUIElement))]
public class iGUIMarkerInfo : MonoBehaviour, iMarkerPanel
{
    [System.NonSerialized]
    public iGUIElement container;

    [SerializeField]
    iGUIMarkerInfoSingle guiSingle;
    [SerializeField]
    iGUIMarkerInfoMultiple guiMultiple;
    [SerializeField]
    iGUIMarkerInfoBase guiCurrent;

    [SerializeField]
    protected MarkerInfoGuiElements ge;

    [SerializeField]
    ui.common.Element blockArea;
    [SerializeField]
    List<iGUIElement> multipleEditElements;
    [SerializeField]
    List<iGUIElement> singleEditElements;

    [SerializeField]
    public ui.common.Element applyButton;
    [SerializeField]
    public ui.common.Element cancelButton;

    public event Action<bool> togglingSingleEditGUI;

    void Awake()
    {
        container = GetComponent<iGUIElement>();
		// Closing any open edit panel when the container is disabled stops a hidden panel from
		// staying marked as the current edit GUI.
		container.disableCallback += (x) => {
            guiCurrent.ForceCloseAnyEditPanel();
		};

        ge.watchers.heightChanged += () => guiCurrent.RecalculateScrollArea();
        ge.watchers.editClicked += EditWatchersClicked;

        ge.status.onEdit += EditStatusClicked;
        ge.guiEditTitle.onReturn += ReturnFromEditTitle;
        ge.guiEditStatus.onReturn += ReturnFromEditStatus;
        ge.guiEditTags.onDone += ReturnFromEditTags;
        ge.guiEditAssignee.onDone += ReturnFromEditAssignee;
        ge.guiEditReporter.onDone += ReturnFromEditReporter;
        ge.guiEditWatchers.onDone += ReturnFromEditWatchers;
        ge.guiEditDate.onDone += ReturnFromEditDate;

        ge.deadline.onClick += EditDeadlineClick;
        ge.assignee.onClick += EditAssigneeClick;
        ge.reporter.onClick += EditReporterClick;
        ge.tags.onEdit += EditTagsClick;
        ge.title.onEdit += EditTitleClick;

        blockArea.clickCallback += () => {   };
        
        // The two views are wired differently. Multi-view edit toggles only update the
        // apply/cancel buttons, while single-view toggles are re-raised through
        // togglingSingleEditGUI.
        guiMultiple.toggledEditGUI += HandleTogglingEditGUI;
        guiSingle.toggledEditGUI += HandleSingleToggledEditGUI;

        // This subscribes only if the Markers2 singleton already exists when Awake runs. Changes
        // to permissions or to the loaded project then re-evaluate which fields are passive.
        if (aux.Singleton<Markers2>.Instance != null)
        {
            aux.Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshFieldsAccessibility;

            aux.Singleton<Markers2>.Instance.OnLoadedProjectChanged +=
                (p) => RefreshFieldsAccessibility();
        }

        aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;

    }

    void HandleOnLanguageWasChanged()
    {
        if (guiCurrent != null)
        {
            guiCurrent.HandleOnLanguageWasChanged();
        }
    }

    void HandleSingleToggledEditGUI(bool editVisible)
    {
        if(togglingSingleEditGUI != null)
        {
            togglingSingleEditGUI(editVisible);
        }
    }

    void Start()
    {
        // Starting in the single view hides the multi-edit elements and the multi-mode edit
        // controls before the first refresh.
        guiCurrent = guiSingle;
        ToggleView(true);
        guiCurrent.RecalculateScrollArea();
    }

    void HandleTogglingEditGUI(bool editVisible)
    {
        RefreshApplyCancelMultieditButtons();
    }

    /// <summary>
    /// Apply and Cancel are enabled only in the multiple view, and only while no edit panel is open
    /// there and the block area is not enabled. Any other state disables both.
    /// </summary>
    void RefreshApplyCancelMultieditButtons()
    {
        if (guiCurrent == guiMultiple)
        {
            applyButton.setEnabled(guiMultiple.currentEditGui == null && !blockArea.enabled);
            cancelButton.setEnabled(guiMultiple.currentEditGui == null  && !blockArea.enabled);
        }
        else
        {
            applyButton.setEnabled(false);
            cancelButton.setEnabled(false);
        }
    }

    #region iMarkerPanel Members

    /// <summary>
    /// Order matters here. Field access is recalculated only on unblock, because a blocked view has
    /// no interactive fields. The button refresh comes after blockArea.setEnabled because it reads
    /// blockArea.enabled.
    /// </summary>
    public void ToggleBlock(bool blocked)
    {
        guiCurrent.ToggleBlock(blocked);

        if (blocked == false)
        {
            RefreshFieldsAccessibility();
        }

        blockArea.setEnabled(blocked);
        RefreshApplyCancelMultieditButtons();

        this.container.refreshRect();
    }

    /// <summary>
    /// Hiding the panel also closes any open edit panel. Showing it again leaves the edit state
    /// untouched.
    /// </summary>
    public void ToggleVisibility(bool visible)
    {
        container.setEnabled(visible);
        
        if (visible == false)
        {
            guiCurrent.ForceCloseAnyEditPanel();
        }
    }

    public bool IsVisible
    {
        get
        {
            return container.enabled;
        }
    }

    /// <summary>
    /// Single-only and multi-only elements are shown or hidden as opposite sets. Title and created
    /// date exist only in the single view. The shared edit panels are told which mode to lay out
    /// for.
    /// </summary>
    void ToggleView(bool single)
    {
        singleEditElements.ForEach(e => e.setEnabled(single));
        multipleEditElements.ForEach(e => e.setEnabled(!single));

        ge.guiEditStatus.ToggleView(single);
        ge.guiEditReporter.ToggleView(single);
        ge.guiEditAssignee.ToggleView(single);
        ge.guiEditDate.ToggleView(single);
        ge.watchers.ToggleSingleView(single);
        ge.tags.ToggleSingleView(single);
        ge.title.container.setEnabled(single);
        ge.created.container.setEnabled(single);
    }

    public void Refresh(MarkerComponent comp)
    {
        SetSingleView(comp);
    }

    /// <summary>
    /// This calls Exit and restores the single layout only when coming from the multiple view, so
    /// repeated single refreshes skip both. guiCurrent is assigned before Clear, so a null marker
    /// clears the single view, not the one it came from.
    /// </summary>
    public void SetSingleView(MarkerComponent markerComp)
    {
        if (guiCurrent == guiMultiple)
        {
            guiMultiple.Exit();
            ToggleView(true);
        }

        guiCurrent = guiSingle;

        if (markerComp == null)
        {
            Clear();
        }
        else
        {
            guiSingle.Refresh(markerComp);
        }

        RefreshApplyCancelMultieditButtons();
    }

    /// <summary>
    /// This mirrors SetSingleView for the multiple view. A null list clears the multiple view after
    /// switching to it.
    /// </summary>
    public void SetMultipleView(List<MarkerComponent> markerComps)
    {
        if (guiCurrent == guiSingle)
        {
            guiSingle.Exit();
            ToggleView(false);
        }

        guiCurrent = guiMultiple;

        if (markerComps == null)
        {
            Clear();
        }
        else
        {
            guiMultiple.Refresh(markerComps);
        }

        RefreshApplyCancelMultieditButtons();
    }

    /// <summary>
    /// Both counts are zeroed first, so a call made in the single view returns 0 and 0 without
    /// touching any marker.
    /// </summary>
    public void ApplyMultipleChanges(out int count, out int countAppliedAll)
    {
        count = 0;
        countAppliedAll = 0;

        if (guiCurrent == guiMultiple)
        {
            guiMultiple.Apply(out count, out countAppliedAll);
        }
    }

    public void ForceCloseAnyEditPanel()
    {
        guiCurrent.ForceCloseAnyEditPanel();
    }

    void RefreshFieldsAccessibility()
    {
        guiCurrent.RefreshFieldsAccessibility();
    }

    #endregion

    #region EventHandlers

    public void HandleCommentsReaded(MarkerComponent comp)
    {
        guiCurrent.HandleCommentsReaded(comp);
    }

    public void HandleMarkerReaded(MarkerComponent comp)
    {
        guiCurrent.HandleMarkerReaded(comp);
    }

    public void HandleMarkerCommentsAdded(MarkerComponent comp)
    {
        guiCurrent.HandleMarkerCommentsAdded(comp);
    }

    public void HandleFieldChanged(MarkerComponent comp, Marker.Field fields)
    {
        guiCurrent.HandleFieldChanged(comp, fields);
    }

    #region Team

    public void HangleTeamChanged()
    {
        guiCurrent.HangleTeamChanged();
    }

    #endregion

    #region Tags

    public void HandleTagsChanged()
    {
        guiCurrent.HandleTagsChanged();
    }
    #endregion

    public void Clear()
    {
        guiCurrent.Clear();
    }

    #region UserActionsHandles

    #region Watchers

    void EditWatchersClicked()
    {
        guiCurrent.EditWatchersClicked();
    }

    void ReturnFromEditWatchers(List<Project.TeamUser> selected)
    {
        guiCurrent.ReturnFromEditWatchers(selected);
    }

    #endregion

    #region visibility

    void VisibilityClicked()
    {
        guiCurrent.VisibilityClicked();
    }

    void IAmWatchingThisClicked()
    {
        guiCurrent.IAmWatchingThisClicked();
    }

    #endregion

    #region assignee

    void EditAssigneeClick()
    {
        guiCurrent.EditAssigneeClick();
    }

    void ReturnFromEditAssignee(Project.TeamUser selectedUser)
    {
        guiCurrent.ReturnFromEditAssignee(selectedUser);
    }
    #endregion

    #region Reporter
    void EditReporterClick()
    {
        guiCurrent.EditReporterClick();
    }

    void ReturnFromEditReporter(Project.TeamUser selectedUser)
    {
        guiCurrent.ReturnFromEditReporter(selectedUser);
    }
    #endregion

    #region title

    protected virtual void EditTitleClick()
    {
        guiCurrent.EditTitleClick();
    }

    protected virtual void ReturnFromEditTitle(string title)
    {
        guiCurrent.ReturnFromEditTitle(title);
    }

    #endregion

    #region Status
    protected virtual void EditStatusClicked()
    {
        guiCurrent.EditStatusClicked();
    }

    protected virtual void ReturnFromEditStatus(bool isSelected, Marker.StatusEnum eStatus)
    {
        guiCurrent.ReturnFromEditStatus(isSelected, eStatus);
    }
    #endregion

    #region Tags

    protected virtual void EditTagsClick()
    {
        guiCurrent.EditTagsClick();
    }

    protected virtual void ReturnFromEditTags(List<string> tagslist)
    {
        guiCurrent.ReturnFromEditTags(tagslist);
    }

    #endregion

    #region Deadline

    protected virtual void EditDeadlineClick()
    {
        guiCurrent.EditDeadlineClick();
    }

    protected virtual void ReturnFromEditDate(bool success, DateTime date)
    {
        guiCurrent.ReturnFromEditDate(success, date);
    }

    #endregion

    #endregion

    #endregion
}

/// <summary>
/// Shared behaviour for the single and multiple marker views. Most members are empty virtual hooks
/// that subclasses override. currentEditGui records the one edit panel shown in place of the info
/// container, or null when the info area is visible.
/// </summary>
public class iGUIMarkerInfoBase : MonoBehaviour
{
    [System.NonSerialized]
    public iGUIElement container;

    [SerializeField]
    protected MarkerInfoGuiElements ge;

    public event Action<bool> toggledEditGUI;
    public iEditInfo currentEditGui;

    protected List<iGUIElement> scrollElems = new List<iGUIElement>();

    /// <summary>
    /// Takes a one-time snapshot of the direct children of infoElementsContainer that carry an
    /// iGUIElement. RecalculateScrollArea measures only these. Children added later are not
    /// counted, and deeper descendants never are.
    /// </summary>
    protected virtual void Awake()
    {
        container = GetComponent<iGUIElement>();

        scrollElems.Clear();
        foreach (Transform tForAchChild in ge.infoElementsContainer.transform)
        {
            iGUIElement guiElem = tForAchChild.gameObject.GetComponent<iGUIElement>();
            
            if (guiElem != null)
                scrollElems.Add(guiElem);
        }
    }

    public virtual void HandleOnLanguageWasChanged()
    {

    }

    public virtual void RefreshFieldsAccessibility()
    {
        
    }

    public virtual void Exit()
    {

    }

    public virtual void ToggleBlock(bool blocked)
    {

    }

    #region FieldsAcessebility
    /// <summary>
    /// Each field becomes passive (read-only) if every change operation on the project is disabled,
    /// or if no marker in the list allows that field's operation. One permitting marker is enough
    /// to keep it editable. For example, with two markers where only the second allows FIELD__TAGS,
    /// TrueForAll is false and tags stay editable. An empty list makes every TrueForAll true, so
    /// all fields go passive. A null list leaves them unchanged.
    /// </summary>
    protected virtual void RefreshFieldsAccessibility(List<MarkerComponent> pMarkers)
    {
        if (pMarkers == null)
            return;

        Markers2 _markers = aux.Singleton<Markers2>.Instance;

        ge.reporter.Passive =
            LoadedProject.AllChangeOperationsDisabled() || //all changes disabled
            pMarkers.TrueForAll(m => _markers.IsEnabled(Marker.OP.FIELD__REPORTER, m.data) == false); //no change reporter perm

        ge.assignee.Passive =
            LoadedProject.AllChangeOperationsDisabled() || //all changes disabled
            pMarkers.TrueForAll(m => _markers.IsEnabled(Marker.OP.FIELD__ASSIGN, m.data) == false); //no change assignee perm

        ge.deadline.Passive =
            LoadedProject.AllChangeOperationsDisabled() || //all changes disabled
            pMarkers.TrueForAll(m => _markers.IsEnabled(Marker.OP.FIELD__DEADLINE, m.data) == false);


        RefreshMyWatchAccess(pMarkers);

        ge.status.Passive =
            LoadedProject.AllChangeOperationsDisabled() || //all changes disabled
            pMarkers.TrueForAll(m => _markers.CanChangeSomeStatus(m.data) == false);

        ge.tags.Passive =
            LoadedProject.AllChangeOperationsDisabled() || //all changes disabled
            pMarkers.TrueForAll(m => _markers.IsEnabled(Marker.OP.FIELD__TAGS, m.data) == false); //no change tags perm

        ge.title.Passive =
            LoadedProject.AllChangeOperationsDisabled() || //all changes disabled
            pMarkers.TrueForAll(m => _markers.IsEnabled(Marker.OP.FIELD__TITLE, m.data) == false);

        ge.watchers.Passive =
            LoadedProject.AllChangeOperationsDisabled() || //all changes disabled
            pMarkers.TrueForAll(m => _markers.IsEnabled(Marker.OP.FIELD__WATCHERS, m.data) == false); //no change watchers perm

        // Add-tag uses the reverse test: it is allowed only if changes are enabled and at least
        // one marker allows TAG_CREATE. An empty list therefore disables it.
        ge.guiEditTags.RefreshAddTagAccessibility(
            !LoadedProject.AllChangeOperationsDisabled() &&
              pMarkers.Exists(m => _markers.IsEnabled(Marker.OP.TAG_CREATE, m.data)));

        RefreshVisibilytyAccess(pMarkers);
    }

    //watch button available if HAS WRITE MY WATCH or WRITE WATCHERS ON ONE OF THE MARKERS
    protected bool MyWatchPassive(List<MarkerComponent> pMarkers)
    {
        Markers2 _markers = aux.Singleton<Markers2>.Instance;
        return LoadedProject.AllChangeOperationsDisabled() || //all changes disabled
           pMarkers.TrueForAll(
                 m => !
                    (_markers.IsEnabled(Marker.OP.FIELD__MY_WATCH, m.data)
                         ||
                     _markers.IsEnabled(Marker.OP.FIELD__WATCHERS, m.data))
               ); //no change watch perm
    }

    //visibility button available if HAS WRITE VISIBILITY PERM ON ANY OF THE MARKERS
    protected bool VisibilityPassive(List<MarkerComponent> pMarkers)
    {
        Markers2 _markers = aux.Singleton<Markers2>.Instance;
        return LoadedProject.AllChangeOperationsDisabled() || //all changes disabled
            pMarkers.TrueForAll(m => _markers.IsEnabled(Marker.OP.FIELD__VISIBILITY , m.data) == false); //no change visbiilty perm
    }


    /// <summary>
    /// Watch and visibility access are left to subclasses. Subclasses can use MyWatchPassive and
    /// VisibilityPassive to compute them.
    /// </summary>
    protected virtual void RefreshMyWatchAccess(List<MarkerComponent> pMarkers)
    {
    }

    protected virtual void RefreshVisibilytyAccess(List<MarkerComponent> pMarkers)
    {
    }
    #endregion

    #region EventsHandlers

    public virtual void HandleCommentsReaded(MarkerComponent comp)
    {

    }


    public virtual void HandleMarkerReaded(MarkerComponent comp)
    {

    }

    public virtual void HandleMarkerCommentsAdded(MarkerComponent comp)
    {

    }

    public virtual void HandleFieldChanged(MarkerComponent comp, Marker.Field fields)
    {

    }

    #region teams
    /// <summary>
    /// Passes Watchers as both the change mask and the tested flag. So whenever that flag is
    /// nonzero, an open watchers editor is closed once the team changes, since its user list may no
    /// longer match.
    /// </summary>
    public void HangleTeamChanged()
    {
        if (CloseIfChanged(
            Marker.Field.Watchers, Marker.Field.Watchers,
            ge.guiEditWatchers))
            return;
    }
    #endregion

    #region tags

    public virtual void HandleTagsChanged()
    {

    }

    #endregion

    #region Helpers

    /// <summary>
    /// fields is a bit mask of changed fields. For example, with fields = Title|Tags and field =
    /// Tags, the AND is nonzero. If the given panel is open, whatever edit panel is current is
    /// closed and true is returned. If the flag is absent or the panel is closed, nothing happens
    /// and the result is false.
    /// </summary>
    protected bool CloseIfChanged(Marker.Field fields, Marker.Field field, iEditInfo panel)
    {
        if ((fields & field) != 0)
        {
            if (panel.IsOpen())
            {
                ForceCloseAnyEditPanel();
                return true;
            }
        }

        return false;
    }

    #endregion

    #endregion

    public void ForceCloseAnyEditPanel()
    {
        ReturnToInfoView();
    }

    /// <summary>
    /// Empties the view: any edit panel is closed, the scroll area height is zeroed, and the scroll
    /// view is hidden. A later refresh has to enable it again.
    /// </summary>
    public virtual void Clear()
    {
        ForceCloseAnyEditPanel();

        ge.scrollView.areaHeight = 0;
        ge.scrollView.setEnabled(false);
    }

    #region UserActionsHandles

    #region Watchers

    public virtual void EditWatchersClicked()
    {

    }

    public virtual void ReturnFromEditWatchers(List<Project.TeamUser> selected)
    {

    }

    #endregion

    #region visibility

    public virtual void VisibilityClicked()
    {

    }

    public virtual void IAmWatchingThisClicked()
    {

    }

    #endregion

    public virtual void EditPaintClick()
    {

    }

    #region assignee

    public virtual void EditAssigneeClick()
    {

    }

    public virtual void ReturnFromEditAssignee(Project.TeamUser selectedUser)
    {

    }
    #endregion

    #region Reporter
    public virtual void EditReporterClick()
    {

    }

    public virtual void ReturnFromEditReporter(Project.TeamUser selectedUser)
    {

    }
    #endregion

    #region title

    public virtual void EditTitleClick()
    {

    }

    public virtual void ReturnFromEditTitle(string title)
    {

    }

    #endregion

    #region Status
    public virtual void EditStatusClicked()
    {

    }

    public virtual void ReturnFromEditStatus(bool isSelected, Marker.StatusEnum eStatus)
    {

    }
    #endregion

    #region Tags

    public virtual void EditTagsClick()
    {

    }

    public virtual void ReturnFromEditTags(List<string> tagslist)
    {

    }

    #endregion

    #region Deadline

    public virtual void EditDeadlineClick()
    {

    }

    public virtual void ReturnFromEditDate(bool success, DateTime date)
    {

    }

    #endregion

    #endregion

    /// <summary>
    /// Does nothing when no edit panel is open, so it is safe to call repeatedly. This is also how
    /// ForceCloseAnyEditPanel works.
    /// </summary>
    public virtual void ReturnToInfoView()
    {
        if (currentEditGui != null)
            ToggleBetweenInfoAndOtherGUI(true, currentEditGui);

    }

    /// <summary>
    /// Opening a panel does not close a previously open one first. Only the new panel is recorded
    /// in currentEditGui.
    /// </summary>
    protected void ShowEditGui(iEditInfo gui)
    {
        if (gui != null)
            ToggleBetweenInfoAndOtherGUI(false, gui);
    }   
   
    /// <summary>
    /// Shows either the info container or the given panel, never both. currentEditGui is cleared on
    /// return to info and set to the panel otherwise. The event then reports whether an edit panel
    /// is now visible, which is what drives the apply/cancel refresh in iGUIMarkerInfo.
    /// </summary>
    protected void ToggleBetweenInfoAndOtherGUI(bool basicInfoVisible, iEditInfo otherGui)
    {
        ge.infoContainer.setEnabled(basicInfoVisible);
        otherGui.ToggleVisible(!basicInfoVisible);

        currentEditGui = basicInfoVisible ? null : otherGui;

        if (this.toggledEditGUI != null)
            toggledEditGUI(!basicInfoVisible);

        this.container.refreshRect();
    }

    /// <summary>
    /// Adds up the unscaled heights of the snapshot elements that are still alive and enabled. For
    /// example, enabled elements of 40 and 60 plus a disabled one of 30 give an area height of 100.
    /// Null entries, such as destroyed objects, are skipped.
    /// </summary>
    public void RecalculateScrollArea()
    {
        float height = 0;

        foreach (var guiElem in scrollElems)
        {
            if (guiElem != null && guiElem.enabled == true)
                height += guiElem.getAbsoluteRectNonScaled().height
                    ;
        }
        ge.scrollView.setAreaHeight(height);
    }
}
