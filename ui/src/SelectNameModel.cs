/*
 * Wraps one IGotName for the list and forwards clicks from its bound view to OnClick.
 */
using System;
using UnityEngine;

public class SelectNameModel : ViewModelBase<SelectNameView>
{
    public Action OnClick = delegate { };
    public IGotName name;

    public SelectNameModel (IGotName name): base ()
    {
        this.name = name;
    }

    protected override void RefreshView ()
    {
        if (View != null) {
            // Clears earlier handlers so that a reused view reports only to this model.
            View.ResetEvents ();
            View.text = name.nameStr;
            View.OnCickEvent += HandleClick;
        }
    }

    private void HandleClick()
    {
        OnClick();
    }
}
