/*
 * Shows one marker and sends each edit straight to Markers2 with true as the last argument,
 * without any pending state. Refresh fills every field from the marker's data. The toggles act on
 * click, while the other fields open an edit panel through ShowEditGui, and that panel's Return*
 * callback makes the change. The Return* callbacks do not redraw the view; that happens when
 * HandleFieldChanged is called for this marker, which re-renders it and may close an open editor
 * whose field changed. Switching to another marker force-closes any open editor and clears the tag
 * editor.
 */
using System.Collections.Generic;
using System.Globalization;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using vim;

using Debug = UnityEngine.Debug;
using services;

public class iGUIMarkerInfoSingle : iGUIMarkerInfoBase
{
    /// <summary>
    /// Toggle state 1 means public or watching, and 0 means the opposite.
    /// </summary>
    [SerializeField] private ui.common.ToggleButton publicToggle;
    [SerializeField] private ui.common.ToggleButton iAmWatchingThis;

    /// <summary>
    /// Null until the first Refresh, which the null checks in HandleOnLanguageWasChanged and
    /// RefreshFieldsAccessibility allow for.
    /// </summary>
    public MarkerComponent markerComponent
    {
        get;
        private set;
    }

    protected override void Awake()
    {
        base.Awake();
        iAmWatchingThis.clickCallback += IAmWatchingThisClicked;
        publicToggle.clickCallback += VisibilityClicked;
    }

    /// <summary>
    /// markerComp must not be null, because its data is read below.
    /// </summary>
    public void Refresh(MarkerComponent markerComp)
    {
        // When a different marker is shown, an editor still open for the old marker is closed so
        // it cannot send its result to the new marker.
        if (this.markerComponent != markerComp)
        {
            this.ForceCloseAnyEditPanel();
            this.ge.guiEditTags.Clear();
        }
        this.markerComponent = markerComp;
        List<MarkerComponent> markerComponents;
        // The shared fields take a list, so the single marker is wrapped in a one-item list.
        markerComponents = new List<MarkerComponent>() { this.markerComponent };
        var markerCustom = markerComp.data;

        this.RefreshFieldsAccessibility();
        ge.scrollView.setEnabled(true);

        ge.idInfo.Refresh(markerComponents);//refresh
        ge.status.Refersh(markerComponents);//refresh
        ge.title.Refersh(TypeHelper.notNullTitle(markerCustom));//refresh
        // Set from the marker's data on every refresh, which overwrites the state set by a click
        // once the marker's change is reported back.
        iAmWatchingThis.CurrentState = !aux.Singleton<Markers2>.Instance.UserIsWatcher(markerCustom) ? 0 : 1;
        List<TeamUser> watchers = aux.Singleton<Markers2>.Instance.GetWatchers(markerCustom);
        ge.watchers.Refresh(watchers);
        publicToggle.CurrentState = !TypeHelper.IsPublic(markerCustom) ? 0 : 1;
        this.RefreshCreated(markerCustom);
        this.RefreshDeadline(markerCustom);
        ge.assignee.ChangeText(aux.Singleton<Markers2>.Instance.GetUserName(markerCustom.Assigned));
        ge.reporter.ChangeText(aux.Singleton<Markers2>.Instance.GetUserName(markerCustom.Reporter));
        ge.tags.Refersh(markerCustom.Tags);

        this.RecalculateScrollArea();
    }

    public override void HandleOnLanguageWasChanged()
    {
        base.HandleOnLanguageWasChanged();

        // The language can change before any marker is shown, so the refresh is skipped then.
        if (this.markerComponent != null)
        {
            this.RefreshDeadline(markerComponent.data);
            this.RefreshCreated(markerComponent.data);
        }
    }

    private void RefreshDeadline(Marker data)
    {
        ge.deadline.ChangeText(MarkersHelper.GetDeadlineString(data.Deadline));

        // The DeadLine style marks a marker for which MarkerElementView.IsDeadline is true;
        // otherwise Normal is used.
        MarkerInfoCommonField.eStyle style = MarkerElementView.IsDeadline(data)
            ? MarkerInfoCommonField.eStyle.DeadLine
            : MarkerInfoCommonField.eStyle.Normal;
        ge.deadline.RefreshStyle(style);
    }

    private void RefreshCreated(Marker data)
    {
        CultureInfo culture = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.currentCulture;
        // The creation time is shown in local time as day, abbreviated month name in the current
        // localization culture, and four-digit year.
        System.DateTime createdDatetime = data.Created.ToLocalTime();
        ge.created.ChangeText(createdDatetime.ToString("dd/MMM/yyyy", culture));
    }

    /// <summary>
    /// Re-renders first; then, if an editor is open and some field changed, checks run in a fixed
    /// order and stop at the first CloseIfChanged that returns true.
    /// </summary>
    public override void HandleFieldChanged(MarkerComponent comp, Marker.Field fields)
    {
        if (this.markerComponent == comp)
        {
            this.Refresh(this.markerComponent);

            if (this.currentEditGui == null || fields == Marker.Field.None)
            {
                return;
            }
            if (CloseIfChanged(fields, Marker.Field.Title, ge.guiEditTitle))
            {
                return;
            }
            if (CloseIfChanged(fields, Marker.Field.Status, ge.guiEditStatus))
            {
                return;
            }
            if (CloseIfChanged(fields, Marker.Field.Tags, ge.guiEditTags))
            {
                return;
            }
            if (CloseIfChanged(fields, Marker.Field.Assigned, ge.guiEditAssignee))
            {
                return;
            }
            if (CloseIfChanged(fields, Marker.Field.Reporter, ge.guiEditReporter))
            {
                return;
            }
            if (CloseIfChanged(fields, Marker.Field.Watchers, ge.guiEditWatchers))
            {
                return;
            }
            if (CloseIfChanged(fields, Marker.Field.Deadline, ge.guiEditDate))
            {
                return;
            }
        }
    }

    public override void ToggleBlock(bool blocked)
    {
        this.iAmWatchingThis.Passive = blocked;
        this.publicToggle.Passive = blocked;
    }

    /// <summary>
    /// Does nothing before a marker has been shown.
    /// </summary>
    public override void RefreshFieldsAccessibility()
    {
        if(this.markerComponent != null)
        {
            this.RefreshFieldsAccessibility(new List<MarkerComponent>() { this.markerComponent });
        }
    }

    protected override void RefreshMyWatchAccess(List<MarkerComponent> pMarkers)
    {
        this.iAmWatchingThis.Passive = this.MyWatchPassive(pMarkers);
    }

    protected override void RefreshVisibilytyAccess(List<MarkerComponent> pMarkers)
    {
        this.publicToggle.Passive = this.VisibilityPassive(pMarkers);
    }

    public override void HandleCommentsReaded(MarkerComponent comp)
    {
        RefreshIdInfo(comp);
    }

    public override void HandleMarkerReaded(MarkerComponent comp)
    {
        RefreshIdInfo(comp);
    }

    public override void HandleMarkerCommentsAdded(MarkerComponent comp)
    {
        RefreshIdInfo(comp);
    }

    /// <summary>
    /// Comment and read events for other markers are ignored; only the displayed marker's id info
    /// is redrawn.
    /// </summary>
    private void RefreshIdInfo(MarkerComponent comp)
    {
        if (markerComponent == comp)
        {
            ge.idInfo.Refresh(new List<MarkerComponent>() { this.markerComponent });
        }
    }

    /// <summary>
    /// Redraws the tag field from the marker's data and, if the tag editor is open, reloads its
    /// full tag list.
    /// </summary>
    public override void HandleTagsChanged()
    {
        if (this.markerComponent != null)
        {
            ge.tags.Refersh(this.markerComponent.data.Tags);
        }
        if(ReferenceEquals(this.currentEditGui, ge.guiEditTags))
        {
            ge.guiEditTags.Refresh(aux.Singleton<Markers2>.Instance.GetTags());
        }
    }

    public override void EditWatchersClicked()
    {
        
        ge.guiEditWatchers.Refresh(aux.Singleton<AccountController>.Instance.Users, aux.Singleton<Markers2>.Instance.GetWatchers(this.markerComponent.data));
        this.ShowEditGui(ge.guiEditWatchers);
    }

    /// <summary>
    /// The selection replaces the marker's whole watcher list, sent as emails.
    /// </summary>
    public override void ReturnFromEditWatchers(List<TeamUser> selected)
    {
        ReturnToInfoView();
        var requestOn = selected.ConvertAll<string>((s) =>
        {
            return s.EMail;
        });
        aux.Singleton<Markers2>.Instance.ChangeWatchers(this.markerComponent.data, requestOn, true);
    }

    public override void VisibilityClicked()
    {
        // Flips first, so the state sent is the new one: 1 makes the marker public.
        publicToggle.Toggle();
        aux.Singleton<Markers2>.Instance.SetAccess(this.markerComponent.data, this.publicToggle.CurrentState == 1, true);
    }

    /// <summary>
    /// The toggle flips before checking, so state 1 means the user asked to start watching. A
    /// request that matches the current state is only logged, and the watcher list is not sent.
    /// </summary>
    public override void IAmWatchingThisClicked()
    {
        this.iAmWatchingThis.Toggle();

        // A copy, so the marker's own watcher list is not changed before ChangeWatchers.
        List<string> currentWatchers = new List<string>(TypeHelper.notNullWatchers(markerComponent.data));
        string currentUser = aux.Singleton<AccountController>.Instance.UserEmail;
        bool isUserWatcher = aux.Singleton<Markers2>.Instance.UserIsWatcher(markerComponent.data);
        if (this.iAmWatchingThis.CurrentState == 1)
        {
            if (!isUserWatcher)
            {
                currentWatchers.Add(currentUser);
                aux.Singleton<Markers2>.Instance.ChangeWatchers(markerComponent.data, currentWatchers, true);
            }
            else
            {
                Debug.LogError("user already exists in wathcers");
            }
        }
        else
        {
            if (isUserWatcher)
            {
                bool isRemoved = currentWatchers.Remove(currentUser);
                if (isRemoved)
                {
                    aux.Singleton<Markers2>.Instance.ChangeWatchers(markerComponent.data, currentWatchers, true);
                }
            }
            else
            {
                Debug.LogError("user are not in watchers");
            }
        }
    }

    public override void EditPaintClick()
    {
        Debug.LogWarning("EditPaintClick");
    }

    public override void EditAssigneeClick()
    {
        TeamUser currentAssignee = null;
        var accountController = aux.Singleton<AccountController>.Instance;
        currentAssignee = accountController.FindUser(markerComponent.data.Assigned);

        ge.guiEditAssignee.Refresh(accountController.Users, currentAssignee);
        ShowEditGui(ge.guiEditAssignee);
    }

    public override void ReturnFromEditAssignee(TeamUser selectedUser)
    {
        ReturnToInfoView();
        // A null selection makes no change.
        if(selectedUser != null)
        {
            string assigneeEmail = selectedUser.EMail;
            aux.Singleton<Markers2>.Instance.ChangeAssignee(markerComponent.data, assigneeEmail, true);
        }
    }

    public override void EditReporterClick()
    {
        TeamUser currentReporter = null;
        var accountController = aux.Singleton<AccountController>.Instance;
        currentReporter = accountController.FindUser(markerComponent.data.Reporter);

        this.ge.guiEditReporter.Refresh(accountController.Users, currentReporter);
        this.ShowEditGui(ge.guiEditReporter);
    }

    public override void ReturnFromEditReporter(TeamUser selectedUser)
    {
        ReturnToInfoView();
        if(selectedUser != null)
        {
            string reporterEmail = selectedUser.EMail;
            aux.Singleton<Markers2>.Instance.ChangeReporter(markerComponent.data, reporterEmail, true);  
        }
    }

     //title
    public override void EditTitleClick()
    {
        this.ge.guiEditTitle.Refersh(TypeHelper.notNullTitle(markerComponent.data));
        this.ShowEditGui(ge.guiEditTitle);
        ge.guiEditTitle.FocusOnText();
    }

    public override void ReturnFromEditTitle(string title)
    {
        ReturnToInfoView();
        // The title is sent only if it differs from the current one, with a null title treated
        // through notNullTitle.
        if(TypeHelper.notNullTitle(markerComponent.data) != title)
        {
            aux.Singleton<Markers2>.Instance.ChangeTitle(markerComponent.data, title, true);
        }
    }

    //status

    public override void EditStatusClicked()
    {
        this.ShowEditGui(this.ge.guiEditStatus);
        this.ge.guiEditStatus.Refresh(this.markerComponent.data.Status, aux.Singleton<Markers2>.Instance.CanCloseIssue(this.markerComponent.data));
    }

    public override void ReturnFromEditStatus(bool isSelected, Marker.StatusEnum eStatus)
    {
        ReturnToInfoView();
        // isSelected false means the editor closed without choosing a status.
        if(isSelected)
        {
            aux.Singleton<Markers2>.Instance.ChangeStatus(this.markerComponent.data, eStatus, true);
        }
    }

    //tags
    public override void EditTagsClick()
    {
        this.ge.guiEditTags.Refresh(aux.Singleton<Markers2>.Instance.GetTags(), TypeHelper.notNullTags(this.markerComponent.data));
        this.ShowEditGui(this.ge.guiEditTags);
    }

    public override void ReturnFromEditTags(List<string> tagslist)
    {
        ReturnToInfoView();
        // ChangeTags replaces the marker's tags with the chosen list.
        aux.Singleton<Markers2>.Instance.ChangeTags(markerComponent.data, tagslist, true);
    }

    //deadline

    public override void EditDeadlineClick()
    {
        ge.guiEditDate.Refresh(TypeHelper.DeadlineLocal(this.markerComponent.data));
        this.ShowEditGui(ge.guiEditDate);
    }

    public override void ReturnFromEditDate(bool success, System.DateTime date)
    {
        ReturnToInfoView();
        // success false means no date was chosen, so nothing is sent.
        if(success)
        {
            aux.Singleton<Markers2>.Instance.ChangeDeadline(this.markerComponent.data, date, true);
        }
    }
}
