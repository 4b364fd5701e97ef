/*
 * Holds a list of view models and, whenever the filter changes, marks each one as filtered or not
 * and asks the list builder to redraw. Init must run first: it links this same items list to the
 * builder and subscribes to filter changes, so calling it twice subscribes twice. The number of
 * matching items is exposed, and its event fires only when that number changes.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public class FilteredScroll<B, M, V> : MonoBehaviour where B : ReusableItemController5<M, V> where M : IViewModel5<V> where V : Component, IView5
{
    public int FilterMatchedItemsCount
    {
        get
        {
            return _filterMatchedItemsCount;
        }
        // Equal values return early, so the event fires only on a real change.
        private set
        {
            if (_filterMatchedItemsCount == value)
            {
                return;
            }
            _filterMatchedItemsCount = value;
            if (OnFilterMatchedItemsCountWasChanged != null)
                OnFilterMatchedItemsCountWasChanged();
        }
    }

    public B listBuilder;

    public SimpleFilterViewImpl5 filterInput;

    [NonSerialized]
    public FilterImpl<M> filter = new FilterImpl<M>();

    [NonSerialized]
    public List<M> items = new List<M>();

    private int _filterMatchedItemsCount;

    public event Action OnFilterMatchedItemsCountWasChanged;

    public virtual void Init()
    {
        listBuilder.LinkList(items);

        if (filter != null)
        {
            filter.OnFilterChanged += HandleOnFilterChanged;
        }
    }

    public void ConnectRequest(SearchRequest5<M> request)
    {
        if (filter != null && request != null)
        {
            filter.ConnectRequest(request);
        }
    }

    protected virtual void HandleOnFilterChanged()
    {
        // Every item is tested again on each change; isFiltered is true when the item fails
        // PassFilter, and such items are not counted.
        int counter = 0;
        for (int i = 0; i < items.Count; i++)
        {
            M item = items[i];
            item.isFiltered = !filter.PassFilter(items[i]);
            if (!items[i].isFiltered)
            {
                counter++;
            }
        }
        // The builder is marked dirty before the count event fires.
        listBuilder.SetDirty();
        FilterMatchedItemsCount = counter;
    }

    /// <summary>
    /// Passes straight through to the list builder.
    /// </summary>
    public bool IsActive
    {
        get { return listBuilder.IsActive; }
        set { listBuilder.IsActive = value; }
    }
}
