/*
 * Holds one team user and its selection flag for a pick-list row. Whenever either changes, it
 * repaints the attached view and rewires the row button to the Click event.
 */
using System;
using UnityEngine;
using aux;
using TeamUser = ralveto.Project.TeamUser;

public class PickUserModel : ViewModelBase<PickUserView>
{
    public TeamUser user;

    private bool selected;

    public PickUserModel(TeamUser user)
    {
        Refresh(user);
    }

    /// <summary>
    /// Starts as an empty delegate, so invoking it needs no null check.
    /// </summary>
    private Action _click = delegate { };
    public event Action Click
    {
        add { _click += value; }
        remove { _click -= value; }
    }

    public void Refresh(TeamUser user)
    {
        this.user = user;
        RefreshView();
    }

    public void ToggleSelected(bool select)
    {
        selected = select;
        RefreshView();
    }

    protected override void RefreshView()
    {
        if (View != null)
        {
            View.ResetEvents();
            View.Refresh(user, selected);
            // Added after ResetEvents and Refresh, so each repaint leaves only this handler on the
            // button. The lambda reads _click at click time, so later subscribers are also
            // reached.
            View.btn.onClick.AddListener(() => _click());
        }
    }
}
