/*
 * Collects pending bulk edits for several selected markers and applies them all at once. Each
 * field keeps its own pending state: a flag with a value, a nullable user, or a list. The edit
 * panels fill that state through their Return/OnReturn callbacks, and each callback then calls
 * Refresh to redraw the view. Refresh tints fields with a pending change in highlightColor; other
 * fields show the markers' shared value or a multiple-values display. Apply counts which markers
 * permit every pending change, runs each Apply* step over the whole selection and then calls
 * vim.Marker.api.Change per marker, while ClearChanges (via Clear or Exit) drops the pending
 * state.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using vim;
using services;
using Color = UnityEngine.Color;

public class iGUIMarkerInfoMultiple : iGUIMarkerInfoBase
{
    // state
    [SerializeField] public GuiMarkerInfoToggle iAmWatchingThis;
    [SerializeField] public GuiMarkerInfoToggle publicToggle;
    /// <summary>
    /// Panels whose onFinish reports whether a value was chosen and which boolean was chosen.
    /// </summary>
    [SerializeField] private GUIMarkerEditBool myWatchEdit;
    [SerializeField] private GUIMarkerEditBool visibilityEdit;

    /// <summary>
    /// A null value means no pending assignee or reporter change; ApplyAssignee and ApplyReporter
    /// skip on null.
    /// </summary>
    private TeamUser assigneeSelected = null;
    private TeamUser reporterSelected = null;

    private bool isStatusSelected = false;
    /// <summary>
    /// Read only while isStatusSelected is true.
    /// </summary>
    private Marker.StatusEnum statusSelected;

    private bool isDeadlineSelected = false;
    /// <summary>
    /// Read only while isDeadlineSelected is true.
    /// </summary>
    private System.DateTime deadlineSelected = System.DateTime.MinValue;
    
    /// <summary>
    /// Users to add as watchers to every marker, replaced as a whole by ReturnFromEditWatchers; an
    /// empty list means no pending watcher change.
    /// </summary>
    private List<TeamUser> watchersAdd = new List<TeamUser>();
    /// <summary>
    /// isMyWatchSelected marks a pending change and isIAmWatching holds the requested state;
    /// isVisisbilitySelected and isPublic pair the same way for visibility.
    /// </summary>
    private bool isMyWatchSelected = false;
    private bool isIAmWatching = false;
    private bool isVisisbilitySelected = false;
    private bool isPublic = false;

    /// <summary>
    /// Tags to add to each marker via AddTags; an empty list means no pending tag change.
    /// </summary>
    private List<string> tagsSelected = new List<string>();

    [SerializeField] private Color highlightColor = Color.blue;
    /// <summary>
    /// Passed as the last argument of each Markers2 change call made by the Apply* methods.
    /// </summary>
    private bool applyImmediately;
    
    /// <summary>
    /// Current selection; Awake starts it empty, Refresh replaces it and Clear resets it to a new
    /// empty list.
    /// </summary>
    public List<MarkerComponent> markerComponents
    {
        get;
        private set;
    }

    protected override void Awake()
    {
        base.Awake();
        
        // Created here so that callbacks and Apply never see a null list before the first Refresh.
        markerComponents = new List<MarkerComponent>();

        publicToggle.editButton.clickCallback += HandlePublicEdit;
        iAmWatchingThis.editButton.clickCallback += HandleMyWatchEdit;

        this.visibilityEdit.onFinish += OnReturnFromVisibilityEdit;
        this.myWatchEdit.onFinish += OnReturnFromMyWatchEdit;

        // Restoring in the date editor cancels a pending deadline, see HandleRestoreDate.
        ge.guiEditDate.onRestore += HandleRestoreDate;
    }

    /// <summary>
    /// Throws on a null list; an empty list falls back to Clear and returns. That early return
    /// keeps the Refresh* helpers below from indexing markerComponents[0] on an empty list.
    /// </summary>
    public void Refresh(List<MarkerComponent> markerComps)
    {
        if (!markerComps.Any())
        {
            Clear();
            return;
        }
        this.markerComponents = markerComps;

        // Updates which fields are editable for this selection before their contents are redrawn.
        RefreshFieldsAccessibility();
        ge.scrollView.setEnabled(true);
        
        
        ge.idInfo.Refresh(markerComps);
        
        RefreshStatus();
        RefreshMyWatch();
        RefreshVisibility();

        // The watchers field lists only the pending additions, not the markers' existing watchers,
        // and is tinted while any are pending.
        Color watcherBackColor = watchersAdd.Any() ? highlightColor : Color.white;
        ge.watchers.container.setBackgroundColor(watcherBackColor);
        ge.watchers.Refresh(watchersAdd);

        RefreshDeadline();
        RefreshAssignee();
        RefreshReporter();

        // As with watchers, the tags field shows only the pending tags to add.
        Color tagsBackColor = tagsSelected.Any() ? highlightColor : Color.white;
        ge.tags.container.setBackgroundColor(tagsBackColor);
        ge.tags.Refersh(tagsSelected);
        
       

        // Run last, after every field's content and size has been set.
        RecalculateScrollArea();
    }

    public override void HandleOnLanguageWasChanged()
    {
        base.HandleOnLanguageWasChanged();

        // Only the deadline text here is re-rendered; it is formatted through
        // MarkersHelper.GetDeadlineString.
        RefreshDeadline();
    }

    public override void Clear()
    {
        base.Clear();

        // Assigns a new list rather than clearing, so the list the caller passed to Refresh is
        // left untouched.
        this.markerComponents = new List<MarkerComponent>();
        this.ClearChanges();
    }

   

    /// <summary>
    /// Any change to one of the selected markers redraws the whole view; pending selections are
    /// kept and still win over the new data.
    /// </summary>
    public override void HandleFieldChanged(MarkerComponent comp, Marker.Field fields)
    {
        if (this.markerComponents.Contains(comp))
        {
            this.Refresh(this.markerComponents);
        }
    }
    
    public override void RefreshFieldsAccessibility()
    {
        RefreshFieldsAccessibility(markerComponents);
    }

    public override void ToggleBlock(bool blocked)
    {
        this.iAmWatchingThis.Passive = blocked;
        this.publicToggle.Passive = blocked;
    }

    protected override void RefreshMyWatchAccess(List<MarkerComponent> pMarkers)
    {
        this.iAmWatchingThis.Passive = MyWatchPassive(pMarkers);
    }

    protected override void RefreshVisibilytyAccess(List<MarkerComponent> pMarkers)
    {
        this.publicToggle.Passive = VisibilityPassive(pMarkers);
    }

    /// <summary>
    /// Reloads the tag editor's full tag list only while that editor is open; the tags field shows
    /// tagsSelected, which this event does not alter.
    /// </summary>
    public override void HandleTagsChanged()
    {
        if(ReferenceEquals(this.currentEditGui, ge.guiEditTags))
        {
            ge.guiEditTags.Refresh(aux.Singleton<Markers2>.Instance.GetTags());
        }
    }

   

    /// <summary>
    /// count is the whole selection; countAppliedAll is how many markers permit every pending kind
    /// of change. Example: 5 markers with a pending assignee and deadline; 3 allow CHANGE_ASSIGN
    /// and 2 of those allow CHANGE_DEADLINE, giving count 5 and countAppliedAll 2. The Apply* calls
    /// below still loop over all 5 markers.
    /// </summary>
    public void Apply(out int count, out int countAppliedAll)
    {
        Markers2 markers2 = aux.Singleton<Markers2>.Instance;
        count = this.markerComponents.Count;
        // A copy is needed because the my-watch filter below removes items in place and must not
        // shrink markerComponents.
        var managableMarkersInAll = new List<MarkerComponent>(this.markerComponents);

        if (watchersAdd.Any())
        {
            managableMarkersInAll = managableMarkersInAll.FindAll((m) =>
            {
                return markers2.IsEnabled(Marker.OP.CHANGE_WATCHERS, m.data);
            });
        }
        if (assigneeSelected != null)
        {
            managableMarkersInAll = managableMarkersInAll.FindAll((m) =>
            {
                return markers2.IsEnabled(Marker.OP.CHANGE_ASSIGN, m.data);
            });
        }
        if (reporterSelected != null)
        {
            managableMarkersInAll = managableMarkersInAll.FindAll((m) =>
            {
                return markers2.IsEnabled(Marker.OP.CHANGE_REPORTER, m.data);
            });
        }
        if (isStatusSelected)
        {
            // Closing is checked with CanCloseIssue; any other target status is checked with
            // CanChangeSomeStatus.
            if (this.statusSelected == Marker.StatusEnum.Closed)
            {
                managableMarkersInAll = managableMarkersInAll.FindAll((m) =>
                {
                    return markers2.CanCloseIssue(m.data);
                });
            }
            else
            {
               managableMarkersInAll = managableMarkersInAll.FindAll((m) =>
                {
                    return markers2.CanChangeSomeStatus(m.data);
                }); 
            }
        }

        if(tagsSelected.Any())
        {
            managableMarkersInAll = managableMarkersInAll.FindAll((m) =>
            {
                return markers2.IsEnabled(Marker.OP.TAGS, m.data);
            });
        }

        if(isDeadlineSelected)
        {
            managableMarkersInAll = managableMarkersInAll.FindAll((m) =>
            {
                return markers2.IsEnabled(Marker.OP.CHANGE_DEADLINE, m.data);
            });
        }

        if (isMyWatchSelected)
        {
            // Walks backwards so that RemoveAt does not shift an unvisited item into the current
            // index. A marker stays if it allows either CHANGE_WATCHERS_I or CHANGE_WATCHERS.
            for (int i = managableMarkersInAll.Count - 1; i >= 0; i--)
            {
                Marker m = managableMarkersInAll[i].data;
                if (!markers2.IsEnabled(Marker.OP.CHANGE_WATCHERS_I, m) && !markers2.IsEnabled(Marker.OP.CHANGE_WATCHERS, m))
                {
                    managableMarkersInAll.RemoveAt(i);
                }
            }
        }

        if (isVisisbilitySelected)
        {
            managableMarkersInAll = managableMarkersInAll.FindAll((m) =>
            {
                return markers2.IsEnabled(Marker.OP.CHANGE_ACCESS, m.data);
            });
        }

        countAppliedAll = managableMarkersInAll.Count;

        // Each step returns at once when its field has no pending change, except ApplyWatchers,
        // which always runs.
        this.ApplyWatchers();
        this.ApplyAssignee();
        this.ApplyReporter();
        this.ApplyStatus();

        this.ApplyTags();
        this.ApplyDeadline();
        this.ApplyMyWatch();
        this.ApplyVisibility();

        // After all the per-field calls, every selected marker is passed to the API with true,
        // whether or not it was counted in countAppliedAll.
        foreach(var markerComp in this.markerComponents)
        {
            vim.Marker.api.Change(markerComp.data, true);
        }
    }

    /// <summary>
    /// Only the selection flags and lists are reset; statusSelected, deadlineSelected, isPublic and
    /// isIAmWatching keep old values but are ignored while their flags are false.
    /// </summary>
    private void ClearChanges()
    {
        watchersAdd = new List<TeamUser>();
        assigneeSelected = null;
        reporterSelected = null;

        isStatusSelected = false;
        tagsSelected = new List<string>();

        isDeadlineSelected = false;

        isMyWatchSelected = false;
        isVisisbilitySelected = false;
    }

    /// <summary>
    /// Exit does not call Refresh, so it resets every field tint to white here.
    /// </summary>
    public override void Exit()
    {
        ClearChanges();

        Color backgroundColor = Color.white;
        
        this.publicToggle.background.setBackgroundColor(backgroundColor);
        this.iAmWatchingThis.background.setBackgroundColor(backgroundColor);
        this.ge.assignee.container.setBackgroundColor(backgroundColor);
        this.ge.reporter.container.setBackgroundColor(backgroundColor);
        this.ge.status.background.setBackgroundColor(backgroundColor);
        this.ge.deadline.RefreshStyle(MarkerInfoCommonField.eStyle.Normal);
        this.ge.tags.container.setBackgroundColor(backgroundColor);
        this.ge.watchers.container.setBackgroundColor(backgroundColor);
    }

    /// <summary>
    /// Shows the pending value if there is one, else the shared visibility of all markers, else the
    /// multiple-values display.
    /// </summary>
    private void RefreshVisibility()
    {
        Color backgroundColor = this.isVisisbilitySelected ? highlightColor : Color.white;
        this.publicToggle.background.setBackgroundColor(backgroundColor);

        if(this.isVisisbilitySelected)
        {
            publicToggle.SetTex(this.isPublic ? UserText.Yes : UserText.No);
        }
        else
        {
            bool isPublic;
            if(MarkersHelper.IsSameVisibility(this.markerComponents, out isPublic))
            {
                publicToggle.SetTex(isPublic ? UserText.Yes : UserText.No);
            }
            else
            {
                publicToggle.ShowMultiple();
            }
        }
    }

    private void HandlePublicEdit()
    {
        if(this.isVisisbilitySelected)
        {
            // The editor opens on the pending value; otherwise it opens on the markers' shared
            // value, with isSameVisibility false when they differ.
            visibilityEdit.Refresh(isVisisbilitySelected, isPublic);
        }
        else
        {
            bool isPublic;
            bool isSameVisibility = MarkersHelper.IsSameVisibility(this.markerComponents, out isPublic);
            visibilityEdit.Refresh(isSameVisibility, isPublic);
        }
        ShowEditGui(visibilityEdit);
    }

    /// <summary>
    /// anySelected false drops the pending visibility change; Refresh then shows the markers' own
    /// state again.
    /// </summary>
    private void OnReturnFromVisibilityEdit(bool anySelected, bool isPublic)
    {
        ReturnToInfoView();
        this.isVisisbilitySelected = anySelected;
        this.isPublic = isPublic;
        this.Refresh(this.markerComponents);
    }

    private void ApplyVisibility()
    {
        if(this.isVisisbilitySelected)
        {
            foreach(var mComp in this.markerComponents)
            {
                aux.Singleton<Markers2>.Instance.SetAccess(mComp.data, this.isPublic, this.applyImmediately);
            }
        }
    }

    /// <summary>
    /// Uses the same three cases as RefreshVisibility, but for whether the current user watches
    /// each marker.
    /// </summary>
    private void RefreshMyWatch()
    {
        Color backgroundColor = isMyWatchSelected ? highlightColor : Color.white;
        this.iAmWatchingThis.background.setBackgroundColor(backgroundColor);

        if(this.isMyWatchSelected)
        {
            this.iAmWatchingThis.SetTex(this.isIAmWatching ? UserText.Yes : UserText.No);
        }
        else
        {
            bool isUserWatcher;
            if (MarkersHelper.IsSameUserWatch(this.markerComponents, out isUserWatcher))
            {
                this.iAmWatchingThis.SetTex(isUserWatcher ? UserText.Yes : UserText.No);
            }
            else
            {
                this.iAmWatchingThis.ShowMultiple();
            }
        }
    }
    
    private void HandleMyWatchEdit()
    {
        if (this.isMyWatchSelected)
        {
            this.myWatchEdit.Refresh(this.isMyWatchSelected, this.isIAmWatching);
        }
        else
        {
            bool isWatcher;
            bool isSame = MarkersHelper.IsSameUserWatch(this.markerComponents, out isWatcher);
            this.myWatchEdit.Refresh(isSame, isWatcher);
        }
        this.ShowEditGui(this.myWatchEdit);
    }

    /// <summary>
    /// anySelected false cancels the pending watch change.
    /// </summary>
    private void OnReturnFromMyWatchEdit(bool anySelected, bool isWatcher)
    {
        ReturnToInfoView();
        this.isMyWatchSelected = anySelected;
        this.isIAmWatching = isWatcher;
        this.Refresh(this.markerComponents);
    }

    /// <summary>
    /// For each marker, the user's email is appended when watching is requested and the user is not
    /// yet a watcher, and removed when not watching is requested and the user is a watcher. Markers
    /// already in the requested state get no call.
    /// </summary>
    private void ApplyMyWatch()
    {
        Markers2 markers2 = aux.Singleton<Markers2>.Instance;
        if(this.isMyWatchSelected)
        {
            foreach(var markerComponent in this.markerComponents)
            {
                // A new list, so Add and Remove here change only the list sent to ChangeWatchers,
                // not the marker's own watchers.
                var currentWatchers = new List<string>(TypeHelper.notNullWatchers(markerComponent.data));
                string currentUser = aux.Singleton<AccountController>.Instance.UserEmail;
                bool isUserWatcher = markers2.UserIsWatcher(markerComponent.data);

                if (this.isIAmWatching && !isUserWatcher)
                {
                    currentWatchers.Add(currentUser);
                    markers2.ChangeWatchers(markerComponent.data, currentWatchers, this.applyImmediately);
                }
                else if (!this.isIAmWatching)
                {
                    if (isUserWatcher)
                    {
                        bool isRemoved = currentWatchers.Remove(currentUser);
                        if (isRemoved)
                        {
                            markers2.ChangeWatchers(markerComponent.data, currentWatchers, this.applyImmediately);
                        }
                    }
                }
            }
        }
    }

    public override void EditWatchersClicked()
    {
        // The editor is seeded with the pending additions, not with any marker's current watchers.
        ge.guiEditWatchers.Refresh(aux.Singleton<AccountController>.Instance.Users, watchersAdd);
        ShowEditGui(ge.guiEditWatchers);
    }

    public override void ReturnFromEditWatchers(List<TeamUser> selected)
    {
        ReturnToInfoView();
        this.watchersAdd = selected;
        this.Refresh(this.markerComponents);
    }

    private void ApplyWatchers()
    {
        // Converts pending users to their emails once and adds them to every marker via
        // AddWatchers.
        var watchersEmailesAdded = watchersAdd.ConvertAll<string>((s) =>
        {
            return s.EMail;
        });
        foreach(var markerComponent in this.markerComponents)
        {
            aux.Singleton<Markers2>.Instance.AddWatchers(markerComponent.data, watchersEmailesAdded, this.applyImmediately);
        }
    }

    /// <summary>
    /// Shows the pending assignee, else the first marker's assignee when all markers share it, else
    /// the multiple-values display.
    /// </summary>
    private void RefreshAssignee()
    {
        Color backgroundColor = this.assigneeSelected != null ? highlightColor : Color.white;
        this.ge.assignee.container.setBackgroundColor(backgroundColor);

        if(this.assigneeSelected != null || MarkersHelper.IsSameAssignee(this.markerComponents))
        {
            if(this.assigneeSelected != null)
            {
                this.ge.assignee.ChangeText(this.assigneeSelected.FullName);
            }
            else
            {
                this.ge.assignee.ChangeText(aux.Singleton<Markers2>.Instance.GetUserName(this.markerComponents[0].data.Assigned));
            }
            return;
        }
        this.ge.assignee.ShowMultiple();
    }

    /// <summary>
    /// currentAssignee stays null when the markers have different assignees, so the editor opens
    /// with no user preselected.
    /// </summary>
    public override void EditAssigneeClick()
    {
        TeamUser currentAssignee = null;
        var accountController = aux.Singleton<AccountController>.Instance;
        if(this.assigneeSelected != null)
        {
            currentAssignee = this.assigneeSelected;
        }
        else if(MarkersHelper.IsSameAssignee(this.markerComponents))
        {
            currentAssignee = accountController.FindUser(this.markerComponents[0].data.Assigned);
        }

        ge.guiEditAssignee.Refresh(accountController.Users, currentAssignee);
        ShowEditGui(ge.guiEditAssignee);
    }

    /// <summary>
    /// A null selection clears the pending assignee.
    /// </summary>
    public override void ReturnFromEditAssignee(TeamUser selectedUser)
    {
        ReturnToInfoView();
        this.assigneeSelected = selectedUser;
        this.Refresh(this.markerComponents);
    }

    private void ApplyAssignee()
    {
        if(this.assigneeSelected != null)
        {
            string assigneeEmail = assigneeSelected.EMail;
            foreach(var markerComponent in this.markerComponents)
            {
                aux.Singleton<Markers2>.Instance.ChangeAssignee(markerComponent.data, assigneeEmail, this.applyImmediately);
            }
        }
    }

    /// <summary>
    /// Uses the same three cases as RefreshAssignee, for the reporter.
    /// </summary>
    private void RefreshReporter()
    {
        Color backgroundColor = this.reporterSelected != null ? highlightColor : Color.white;
        ge.reporter.container.setBackgroundColor(backgroundColor);

        if(this.reporterSelected != null || MarkersHelper.IsSameReporter(this.markerComponents))
        {
            if(this.reporterSelected != null)
            {
                ge.reporter.ChangeText(this.reporterSelected.FullName);
            }
            else
            {
                ge.reporter.ChangeText(aux.Singleton<Markers2>.Instance.GetUserName(this.markerComponents[0].data.Reporter));
            }
            return;
        }
        ge.reporter.ShowMultiple();
    }

    public override void EditReporterClick()
    {
        TeamUser currentReporter = null;
        var accountController = aux.Singleton<AccountController>.Instance;
        if(this.reporterSelected != null)
        {
            currentReporter = this.reporterSelected;
        }
        else if(MarkersHelper.IsSameReporter(this.markerComponents))
        {
            currentReporter = accountController.FindUser(this.markerComponents[0].data.Reporter);
        }

        this.ge.guiEditReporter.Refresh(accountController.Users, currentReporter);
        ShowEditGui(ge.guiEditReporter);
    }

    /// <summary>
    /// A null selection clears the pending reporter.
    /// </summary>
    public override void ReturnFromEditReporter(TeamUser selectedUser)
    {
        ReturnToInfoView();
        this.reporterSelected = selectedUser;
        this.Refresh(this.markerComponents);
    }

    private void ApplyReporter()
    {
        if(this.reporterSelected != null)
        {
            string reporterEmail = reporterSelected.EMail;
            foreach(var markerComponent in this.markerComponents)
            {
                aux.Singleton<Markers2>.Instance.ChangeReporter(markerComponent.data, reporterEmail, this.applyImmediately);
            }
        }
    }

    /// <summary>
    /// Two different status calls are used: Refresh with the pending enum value, or Refersh with
    /// the marker list so the status field itself summarizes the selection.
    /// </summary>
    private void RefreshStatus()
    {
        Color backgroundColor = this.isStatusSelected ? highlightColor : Color.white;
        this.ge.status.background.setBackgroundColor(backgroundColor);

        if(this.isStatusSelected)
        {
            this.ge.status.Refresh(this.statusSelected);
        }
        else
        {
            this.ge.status.Refersh(this.markerComponents);
        }
    }

    //status
    public override void EditStatusClicked()
    {
        Markers2 mrk2 = aux.Singleton<Markers2>.Instance;

        ShowEditGui(this.ge.guiEditStatus);
        // True if at least one selected marker may be closed, passed to the status editor
        // alongside the starting status.
        bool canCloseSomeMarker = this.markerComponents.Exists((m) =>
        {
            return mrk2.CanCloseIssue(m.data);
        });
        if(this.isStatusSelected)
        {
            this.ge.guiEditStatus.Refresh(this.statusSelected, canCloseSomeMarker);
            return;
        }
        else if(MarkersHelper.IsSameSatuses(this.markerComponents))
        {
            this.ge.guiEditStatus.Refresh(this.markerComponents[0].data.Status, canCloseSomeMarker);
            return;
        }

        // Mixed statuses with nothing pending open the editor without a preselected status.
        this.ge.guiEditStatus.Refresh(canCloseSomeMarker);
    }

    public override void ReturnFromEditStatus(bool isSelected, Marker.StatusEnum eStatus)
    {
        ReturnToInfoView();
        this.isStatusSelected = isSelected;
        this.statusSelected = eStatus;
        this.Refresh(this.markerComponents);
    }

    private void ApplyStatus()
    {
        if(this.isStatusSelected)
        {
            foreach(var comp in this.markerComponents)
            {
                aux.Singleton<Markers2>.Instance.ChangeStatus(comp.data, this.statusSelected, this.applyImmediately);
            }
        }
    }

    //tags
    
    public override void EditTagsClick()
    {
        this.ge.guiEditTags.Refresh(aux.Singleton<Markers2>.Instance.GetTags(), this.tagsSelected);
        ShowEditGui(ge.guiEditTags);
    }

    public override void ReturnFromEditTags(List<string> tagslist)
    {
        ReturnToInfoView();
        this.tagsSelected = tagslist;
        this.Refresh(this.markerComponents);
    }

    /// <summary>
    /// Tags are added to each marker's tags through AddTags rather than replacing them.
    /// </summary>
    private void ApplyTags()
    {
        if(tagsSelected.Any())
        {
            foreach(var comp in this.markerComponents)
            {
                aux.Singleton<Markers2>.Instance.AddTags(comp.data, this.tagsSelected, this.applyImmediately);
            }
        }
    }

    //deadline

    private void RefreshDeadline()
    {
        // A pending deadline uses the Change style; otherwise the Normal style is used.
        this.ge.deadline.RefreshStyle(this.isDeadlineSelected ? MarkerInfoCommonField.eStyle.Change : MarkerInfoCommonField.eStyle.Normal);
        if(this.isDeadlineSelected || MarkersHelper.IsSameDeadline(this.markerComponents))
        {
            // The pending date takes priority; otherwise the first marker's deadline stands for
            // all of them, which IsSameDeadline just confirmed.
            var deadL = this.isDeadlineSelected
                ? this.deadlineSelected
                : this.markerComponents[0].data.Deadline;
            this.ge.deadline.ChangeText(MarkersHelper.GetDeadlineString(deadL));
            return;
        }
        this.ge.deadline.ShowMultiple();
    }

    public override void EditDeadlineClick()
    {
        // Starts from the pending date, else the shared deadline converted by
        // TypeHelper.DeadlineLocal, else DateTime.MinValue when the deadlines differ.
        System.DateTime currentDeadLine;
        if(isDeadlineSelected)
        {
            currentDeadLine = this.deadlineSelected;
        }
        else if(MarkersHelper.IsSameDeadline(this.markerComponents))
        {
            currentDeadLine = TypeHelper.DeadlineLocal(this.markerComponents[0].data);
        }
        else
        {
            currentDeadLine = System.DateTime.MinValue;
        }
        ge.guiEditDate.Refresh(currentDeadLine);
        this.ShowEditGui(ge.guiEditDate);
    }
    
    private void HandleRestoreDate()
    {
        ReturnToInfoView();
        this.isDeadlineSelected = false;
        this.Refresh(this.markerComponents);
    }

    /// <summary>
    /// success false drops the pending deadline; the stored date is then ignored.
    /// </summary>
    public override void ReturnFromEditDate(bool success, System.DateTime date)
    {
        ReturnToInfoView();
        this.isDeadlineSelected = success;
        this.deadlineSelected = date;
        this.Refresh(this.markerComponents);
    }

    private void ApplyDeadline()
    {
        if(isDeadlineSelected)
        {
            foreach(var comp in this.markerComponents)
            {
                aux.Singleton<Markers2>.Instance.ChangeDeadline(comp.data, this.deadlineSelected, this.applyImmediately);
            }
        }
    }
}
