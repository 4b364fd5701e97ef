/*
 * Binds one team user to an InviteeView row. Setting RawData or SiblingIndex pushes the change
 * into the attached view, and RefreshView rewires the delete button so that a click raises
 * OnDeleteWasClicked with this controller as the sender. While no view is attached, both setters
 * only store their values.
 */
using System;
using aux;
using TeamUser = ralveto.Project.TeamUser;

public class InviteePresentationController : ViewModelBase<InviteeView> 
{    
    private TeamUser _rawData;
    private int _siblingIndex;

    public event Action<InviteePresentationController> OnDeleteWasClicked;

    public InviteePresentationController(TeamUser model, int siblingIndex)
    {
        _siblingIndex = siblingIndex;
        RawData = model;
    }

    public TeamUser RawData
    {
        get
        {
            return _rawData;
        }
        set
        {
            // Assigning the same user instance again skips the view refresh.
            if (_rawData == value) return;

            _rawData = value;
            RefreshView();
        }
    }

    protected override void RefreshView()
    {
        if (View == null) return;

        // Listeners are cleared before the delete handler is added, so repeated refreshes leave
        // the button with exactly one listener.
        View.ResetEvents();

        View.AddOnDeleteWasClickedAction(FireOnDeleteWasClicked);
       
        View.transform.SetSiblingIndex(SiblingIndex);

        string userName;
        string tooltip = string.Empty;
        // A user with no full name is labelled by e-mail and gets no tooltip. Otherwise the full
        // name is the label and the e-mail becomes the tooltip.
        if (RawData.IsFullNameEmpty())
        {
            userName = RawData.EMail;
        }
        else
        {
            userName = RawData.FullName;
            tooltip = RawData.EMail;
        }
        View.Refresh(userName, tooltip);
    }

    public int SiblingIndex
    {
        get
        {
            return _siblingIndex;
        }
        set
        {
            if (_siblingIndex == value) return;

            _siblingIndex = value;
            // Reorders the row in its parent right away, but only when a view is attached.
            if (View != null)
                View.transform.SetSiblingIndex(_siblingIndex);
        }
    }
    
    private void FireOnDeleteWasClicked()
    {
        if (OnDeleteWasClicked != null)
            OnDeleteWasClicked(this);
    }    
}
