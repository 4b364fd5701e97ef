/*
 * Pairs a view model with a view spawned from a prefab on its first Repaint and recycled on
 * Release. RefreshView runs once for each spawned view, while View.Repaint(y) runs on every call.
 */
using UnityEngine;

public abstract class ViewModelBase<W> : IViewModel5<W> where W : Component, IView5
{
    public bool isFiltered { get; set; }

    protected W View;

    public virtual void Repaint(W prefab, Transform parent, float y) 
    {
        if (View == null) 
        {
            var obj = prefab.gameObject.Spawn();
            // Passing false keeps the prefab's local layout instead of its world position.
            obj.transform.SetParent(parent, false);
            View = obj.GetComponent<W>();
            RefreshView();
        }
        View.Repaint(y);
    }

    public virtual void Release() 
    {
        if (View != null) 
        {
            View.gameObject.Recycle(View.reparentOnRecycle);
            // Clearing the reference makes the next Repaint spawn a fresh view.
            View = null;
        }
    }

    protected abstract void RefreshView();
}
