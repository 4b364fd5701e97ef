/*
 * Shows a single-choice list of team users for picking one assignee, with one toggle button per
 * user. A click on a row selects that user and reports it through `onDone` straight away. Restore
 * clears the selection and reports null. `selectedAssignee`, `user2control` and `toggleUsers` are
 * shared state that `Refresh` rebuilds and `SelectAssignee` keeps in step, so that only the
 * selected user's row is on. The filter view shows or hides rows, and the scroll area is resized
 * to fit the visible ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using UnityEngine;
using static ralveto.Project;

[RequireComponent(typeof(iGUIElement))]
public class GUIMarkerSelectUser : MonoBehaviour, iEditInfo, IToggleVisibilty
{
    [NonSerialized]
    public iGUIElement container;
#pragma warning disable 0649
    [SerializeField]
    iGUIScrollView scrollView;
    [SerializeField]
    ToggleStrokeButton assigneePrefab;
    [SerializeField]
    iGUIElement assigneesContainer;
    [SerializeField]
    ui.common.Element doneButton;
    [SerializeField]
    SimpleFilterViewImpl objectsFilterView;
    [SerializeField]
    iGUILabel noMatchesFoundLabel;
    [SerializeField]
    ui.common.Element restoreButton;
#pragma warning restore

    Dictionary<TeamUser, ToggleStrokeButton> user2control = new Dictionary<TeamUser, ToggleStrokeButton>();
    List<ToggleStrokeButton> toggleUsers = new List<ToggleStrokeButton>();
    /// <summary>
    /// Null means no assignee; otherwise this user's row is the one switched on.
    /// </summary>
    TeamUser selectedAssignee;
    public event Action<TeamUser> onDone;

    FilterImpl<ToggleStrokeButton> filter = new FilterImpl<ToggleStrokeButton>();

    void Awake()
    {
        container = GetComponent<iGUIElement>();

        doneButton.clickCallback += OnDoneClicked;
        filter.ConnectRequest(new ToggleButtonFilterRequest(objectsFilterView, 0));
        filter.OnFilterChanged += OnFilterChanged;

        restoreButton.clickCallback += OnRestoreClicked;
    }

    void OnRestoreClicked()
    {
        // Clears the selection first, so `onDone` receives null.
        SelectAssignee(null);
        OnDoneClicked();
    }

    public void ToggleView(bool single)
    {
        // When `single` is true the Restore button is hidden.
        restoreButton.setEnabled(!single);
    }

    public void ToggleVisible(bool visible)
    {
        container.setEnabled(visible);
    }

    public bool IsOpen()
    {
        return container.enabled;
    }

    static int CompareTeamUser(TeamUser x, TeamUser y)
    {
        return x.FullName.CompareTo(y.FullName);
    }

    public void Refresh(List<TeamUser> users, TeamUser current)
    {
        // Sorts the caller's list in place, by `FullName`.
        users.Sort(CompareTeamUser);

        toggleUsers.ForEach(a =>
            {
                a.transform.parent = null;
                Destroy(a.gameObject);
            });
        toggleUsers.Clear();
        user2control.Clear();

        // The old controls are gone and the dictionary is empty. Without this reset,
        // `SelectAssignee` would look up the previous user and throw `KeyNotFoundException`.
        selectedAssignee = null;

        foreach (var user in users)
        {
            var control = Instantiate(assigneePrefab.gameObject);
            control.transform.parent = assigneesContainer.transform;
            // `toggleUsers.Count` is read before this row is added, so it equals the row's
            // position.
            iGUIHelper.NameByOrder(control, toggleUsers.Count);

            var script = control.GetComponent<ToggleStrokeButton>();

            var userlocal = user;
            // Picking a row also closes the choice, with no separate confirmation step.
            script.onClick += () => 
            { 
                SelectAssignee(userlocal);
                OnDoneClicked();
            };
            script.SetText(user.FullName, 232);
            script.container.setEnabled(filter.PassFilter(script));

            toggleUsers.Add(script);
            user2control[user] = script;
        }

        // A null `current` leaves no row selected. A non-null `current` must be in `users`, or the
        // lookup throws.
        SelectAssignee(current);

        assigneesContainer.refreshRect();

        RefreshScroll();
    }

    public void ForceClose()
    {
        OnDoneClicked();
    }

    void OnDoneClicked()
    {
        if (onDone != null)
            onDone(selectedAssignee);
    }

    void OnFilterChanged()
    {
        foreach (var step in toggleUsers)
            step.container.setEnabled(filter.PassFilter(step));

        RefreshScroll();
    }

    void RefreshScroll()
    {
        var count = toggleUsers.Where(f => f.container.enabled).ToList().Count;
        // Each visible row takes 48 units, so 3 visible rows give 144.
        scrollView.areaHeight = count * 48f;
        scrollView.refreshRect();
        if (noMatchesFoundLabel != null)
        {
            noMatchesFoundLabel.enabled = (count == 0);
            noMatchesFoundLabel.label.text = aux.UserText.NoMatchesFound;
        }
    }

    void SelectAssignee(TeamUser user)
    {
        // The previous row is switched off before the new one is switched on, so at most one row
        // is on at a time.
        if (selectedAssignee != null)
        {
            var prevControl = user2control[selectedAssignee];
            prevControl.Toggle(false);
        }

        selectedAssignee = user;

        if (user != null)
        {
            var curControl = user2control[user];
            curControl.Toggle(true);
        }
    }
}
