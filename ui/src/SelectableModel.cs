/*
 * Holds one selectable item and its selected flag, and repaints its attached view whenever either
 * changes. It rewires the view's button so that clicks raise this model's Click event.
 */
using UnityEngine;


public class SelectableModel : ViewModelBase<SelectableView>
{
    public ISelectableData data;
    bool selected = false;
    /// <summary>
    /// Starts as an empty delegate, so invoking it never hits null even when nothing has
    /// subscribed.
    /// </summary>
    System.Action _click = () => { };
    public event System.Action Click { add { _click += value; } remove { _click -= value; } }

    public SelectableModel(ISelectableData data)
    {
        Refresh(data);
    }

    public void Refresh(ISelectableData data)
    {
        this.data = data;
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
            // Listeners are cleared before one is added, so repeated refreshes of the same view do
            // not stack click handlers.
            View.ResetEvents();
            View.Refresh(data, selected);
            View.btn.onClick.AddListener(() => 
            {
                _click();
            });
        }
    }
}
