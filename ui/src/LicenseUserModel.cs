/*
 * Wraps one TeamUser and a highlight flag as the model for a single licence-user row. Changing
 * either value re-applies both to the bound view. Each refresh clears the view's listeners and
 * wires click, pointer-enter and pointer-exit to this model's events: selected (carrying the
 * user), highlighted and normalized (carrying the model). The row text combines the user's full
 * name and email.
 */
using System;
using ui5;
using UnityEngine;
using static ralveto.Project;

public class LicenseUserModel: ViewModelBase<LicenseUserView>
{
  private TeamUser _user;
  private bool _isHighlighted;

  public LicenseUserModel(TeamUser user)
  {
    User = user;
  }

  #region ui
  public TeamUser User
  {
    get
    {
      return _user;
    }
    set
    {
      // Assigning the value already held skips the view refresh.
      if (_user == value)
        return;

      _user = value;
      RefreshView();
    }
  }

  public bool IsHighlighted
  {
    get
    {
      return _isHighlighted;
    }

    set
    {
      if (_isHighlighted == value)
        return;

      _isHighlighted = value;
      RefreshView();
    }
  }
  #endregion

  public event Action<TeamUser> OnWasSelected;

  private void FireOnWasSelected()
  {
    if (OnWasSelected != null)
      OnWasSelected(User);
  }

  public event Action<LicenseUserModel> OnWasHighlighted;
  
  private void FireOnWasHighlighted()
  {
    if (OnWasHighlighted != null)
      OnWasHighlighted(this);
  }

  public event Action<LicenseUserModel> OnWasNormalized;
  
  private void FireOnWasNormalized()
  {
    if (OnWasNormalized != null)
      OnWasNormalized(this);
  }

  protected override void RefreshView()
  {
    // With no view bound nothing is drawn; the next RefreshView after a view exists applies the
    // current state.
    if (View == null)
      return;

    // Clearing first keeps repeated refreshes from stacking handlers, which would make one click
    // or hover fire the events several times.
    View.ResetEvents();
    View.AddOnWasSelectedAction(FireOnWasSelected);
    View.OnWasHigglighted += FireOnWasHighlighted;
    View.OnPointerExit += FireOnWasNormalized;
    View.Refresh(VisibleContent, IsHighlighted);
  }
  
  private string VisibleContent
  {
    get
    {
      if(string.IsNullOrEmpty(User.FullName) && string.IsNullOrEmpty(User.EMail))
        return string.Empty;
      
      if(string.IsNullOrEmpty(User.FullName))
        return User.EMail;
      
      if(string.IsNullOrEmpty(User.EMail))
        return User.FullName;

      return string.Format("{0} - {1}", User.FullName, User.EMail);
    }
  }
}
