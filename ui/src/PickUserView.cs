/*
 * A Unity row for one team user in the pick list. It labels its button with the user's full name,
 * or with the e-mail when there is no full name, and shows selection through a two-state animator.
 */
using System;
using UnityEngine;
using ui5;
using aux;
using TeamUser = ralveto.Project.TeamUser;

public class PickUserView : MonoBehaviour, IView5
{
    [SerializeField] private RectTransform rect;
    [SerializeField] private MultiStateAnimator multistate;
    public TextButton5 btn;

    [NonSerialized] public TeamUser user;

    public bool reparentOnRecycle { get { return true; } }

    public void ResetEvents()
    {
        btn.onClick.RemoveAllListeners();
    }

    public void Repaint(float y)
    {
        // Rows stack downward: an offset y of 40 puts the row at anchored position (0, -40).
        rect.anchoredPosition = new Vector2(0, -y);
    }

    /// <summary>
    /// When called without the flag, the row is shown as unselected.
    /// </summary>
    public void Refresh(TeamUser pUser, bool selected = false)
    {
        user = pUser;

        name = string.Format("{0}", user.FullNameOrEmail());

        btn.text = user.FullNameOrEmail();

        // State 1 marks a selected row and state 0 an unselected one.
        multistate.SetState(selected ? 1 : 0);
    }
}
