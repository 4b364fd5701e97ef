/*
 * Shows a checklist of team users, one toggle button per user, so the caller can choose which of
 * them are watchers. `Refresh` destroys the old rows, sorts the users by full name, builds a fresh
 * row for each and switches on the rows for the current watchers. The filter view shows or hides
 * rows, and the scroll area is resized to fit the visible ones. Pressing Done, or calling
 * `ForceClose`, gathers every user whose row is on and passes that list to `onDone`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using UnityEngine;
using static ralveto.Project;

[RequireComponent(typeof(iGUIElement))]
public class GUIMarkerEditWatchers : MonoBehaviour, iEditInfo, IToggleVisibilty
{
    [NonSerialized]
    public iGUIElement container;
#pragma warning disable 0649
    [SerializeField]
    iGUIScrollView scrollView;
    [SerializeField]
    ToggleStrokeButton watcherPrefab;
    [SerializeField]
    iGUIElement watchersContainer;
    [SerializeField]
    ui.common.Element selectAllButton;
    [SerializeField]
    ui.common.Element clearButton;
    [SerializeField]
    ui.common.Element doneButton;
    [SerializeField]
    SimpleFilterViewImpl objectsFilterView;
    [SerializeField]
    iGUILabel noMatchesFoundLabel;
#pragma warning restore

    /// <summary>
    /// Both collections hold the same row controls and are rebuilt together in `Refresh`: the list
    /// keeps display order, the dictionary finds a row by its user.
    /// </summary>
    List<ToggleStrokeButton> toggleWatchers = new List<ToggleStrokeButton>();
    Dictionary<TeamUser, ToggleStrokeButton> user2control = new Dictionary<TeamUser, ToggleStrokeButton>();
    public event Action<List<TeamUser>> onDone;

    FilterImpl<ToggleStrokeButton> filter = new FilterImpl<ToggleStrokeButton>();

    public void ToggleVisible(bool enable)
    {
        container.setEnabled(enable);
    }

    void Awake()
    {
        container = GetComponent<iGUIElement>();

        doneButton.clickCallback += OnDoneClicked;
        clearButton.clickCallback += OnClearClicked;
        selectAllButton.clickCallback += SelectAllClicked;

        filter.ConnectRequest(new ToggleButtonFilterRequest(objectsFilterView, 0));
        filter.OnFilterChanged += OnFilterChanged;
    }

    public bool IsOpen()
    {
        return container.enabled;
    }

    public void ForceClose()
    {
        OnDoneClicked();
    }

    void OnClearClicked()
    {
        // Clear switches off every row, including rows the filter is hiding.
        toggleWatchers.ForEach(f => f.Toggle(false));
    }

    void SelectAllClicked()
    {
        // Select All switches on only the rows the filter currently shows.
        toggleWatchers.ForEach(f => { if (f.container.enabled) f.Toggle(true); });
    }

    void OnDoneClicked()
    {
        var selected = user2control.Where(b => b.Value.IsOn()).ToList().ConvertAll(a => a.Key);

        if (onDone != null)
            onDone(selected);
    }

    static int CompareTeamUser(TeamUser x, TeamUser y)
    {
        return x.FullName.CompareTo(y.FullName);
    }

    public void Refresh(List<TeamUser> users, List<TeamUser> watchers)
    {
        toggleWatchers.ForEach(a =>
            {
                // Unity destroys the object only at the end of the frame, so detaching it first
                // takes the row out of the container straight away.
                a.transform.parent = null;
                Destroy(a.gameObject);
            });
        user2control.Clear();
        toggleWatchers.Clear();
        // Sorts the caller's list in place, by `FullName` using `string.CompareTo`.
        users.Sort(CompareTeamUser);

        foreach (var user in users)
            AddItem(user);

        // Each watcher must also be in `users`, or the dictionary lookup throws
        // `KeyNotFoundException`.
        watchers.ForEach(w => user2control[w].Toggle());

        RefreshScroll();
    }

    void AddItem(TeamUser user)
    {
        var control = Instantiate(watcherPrefab.gameObject);
        control.transform.parent = watchersContainer.transform;
        // The count is read before this row is added, so it equals the row's position: 0 for the
        // first user, 1 for the second.
        iGUIHelper.NameByOrder(control, user2control.Count);

        var script = control.GetComponent<ToggleStrokeButton>();

        var localUser = user;
        script.onClick += () => watcherClicked(localUser);
        script.SetText(user.FullName, 232);
        // A new row is shown or hidden at once according to the current filter text.
        script.container.setEnabled(filter.PassFilter(script));

        user2control[user] = script;
        toggleWatchers.Add(script);
    }

    void OnFilterChanged()
    {
        foreach (var step in toggleWatchers)
            step.container.setEnabled(filter.PassFilter(step));

        RefreshScroll();
    }

    void RefreshScroll()
    {
        var count = toggleWatchers.Where(f => f.container.enabled).ToList().Count;
        // Each visible row takes 48 units, so 5 visible rows give an area height of 240.
        scrollView.areaHeight = count * 48f;
        scrollView.refreshRect();
        if (noMatchesFoundLabel != null)
        {
            noMatchesFoundLabel.enabled = (count == 0);
            noMatchesFoundLabel.label.text = aux.UserText.NoMatchesFound;
        }
    }

    void watcherClicked(TeamUser user)
    {
        var control = user2control[user];
        control.Toggle();
    }
}
