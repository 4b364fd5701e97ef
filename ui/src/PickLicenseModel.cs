/*
 * Holds one license and its selection flag for a pick-list row. Whenever either changes, it
 * repaints the attached view and rewires the row button to the Click event.
 */
using System;
using UnityEngine;
using vim;

public class PickLicenseModel : ViewModelBase<PickLicenseView>
{
	public UserInfo.License license;

    private bool selected;

    public PickLicenseModel(UserInfo.License license)
    {
		Refresh(license);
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
	
	public void Refresh(UserInfo.License license)
	{
		this.license = license;
        RefreshView();
	}

    public void ToggleSelected(bool select)
    {
        selected = select;
        RefreshView();
    }
	
	protected override void RefreshView () 
	{
		if (View!=null) {
            View.ResetEvents();
            View.Refresh(license, selected);
            // Added after ResetEvents and Refresh, so each repaint leaves only this handler on the
            // button. The lambda reads _click at click time, so subscribers added later are also
            // called.
            View.btn.onClick.AddListener(() => _click());
		}
	}
}
