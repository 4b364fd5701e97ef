/*
 * View model for one selectable name in the document list. It holds the IGotName data and the
 * highlight flag and pushes both to its view. RefreshView clears the view's events every time, so
 * click subscribers are kept in actDecorator and forwarded again after each refresh.
 */
using System;
using UnityEngine;

public class SelectDocumentElementModel : ViewModelBase<SelectDocumentElementView> {
    public bool highlighted;
    public IGotName data;

    public SelectDocumentElementModel(IGotName data) {
        this.data = data;
        RefreshView();
    }

    public string name {
        get { return data == null ? string.Empty : data.nameStr; }
    }

    /// <summary>
    /// Starts as an empty delegate, so it can be invoked with no null check even when nothing has
    /// subscribed.
    /// </summary>
    Action<bool> actDecorator = (bool a) => { };
    public event Action<bool> OnAreaClicked {
        add { actDecorator += value; }
        remove { actDecorator -= value; }
    }

    public void ToggleSelected(bool selected) {
        highlighted = selected;
        RefreshView();

    }

    protected override void RefreshView() {
        if (View != null) {
            View.ResetEvents();
            View.Refresh(this);

            // The lambda reads actDecorator when the click happens, so handlers added after this
            // refresh still receive clicks.
            View.OnAreaClicked += (bool db) => actDecorator(db);
        }
    }
}
