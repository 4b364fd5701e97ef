/*
 * Fills a pickable list from data items, keeps at most one of them marked selected, and reports
 * clicks through OnUserPicked. Refresh rebuilds every model and applies the current filter. It
 * then selects the item whose Id matches toSelect and can scroll to it. A click goes through
 * HandleClick into Select before the callback fires.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public sealed class FilteredScrollPicker : FilteredScroll<PickerListBuilder , SelectableModel , SelectableView>
{
	public Action<ISelectableData> OnUserPicked;

	private SelectableModel selected
	{
		get;
		set;
	}

	public override void Init()
	{
		// Connects the name filter to the filter input before the base Init call.
		var request = new SearchRequest(filterInput);
		ConnectRequest(request);

		base.Init();
	}

	public void Refresh(List<ISelectableData> list, ISelectableData toSelect, bool focusOnSelected = true)
	{
		Clear();

		for (int i = 0; i < list.Count; i++)
		{
			var newitem = new SelectableModel(list[i]);
			newitem.Click += () => { HandleClick(newitem); };
			// An item that fails the current filter is flagged here, so it starts hidden without
			// waiting for the next filter change.
			newitem.isFiltered = !filter.PassFilter(newitem);
			items.Add(newitem);
		}

		SelectableModel candidate = null;
		if (toSelect != null)
		{
			// If no item has that Id, candidate stays null and Select(null) clears any selection.
			candidate = items.Find(it => it.data.Id == toSelect.Id);
		}
		Select(candidate);

		listBuilder.SetDirty();

		if (focusOnSelected && candidate != null)
		{
			listBuilder.FocusOnElement(candidate);
		}
	}

	public void Clear()
	{
		selected = null;
		items.ForEach (it => it.Release());
		items.Clear ();
	}

	private void HandleClick(SelectableModel model)
	{
		Select (model);
		OnUserPicked.Invoke (model.data);
	}

	private void Select(SelectableModel model)
	{
		// Selecting the current model again does nothing, so its view is not toggled off and back
		// on.
		if (model == selected) 
		{
			return;
		}

		if (selected != null) 
		{
			selected.ToggleSelected (false);
		}

		selected = model;
		if (selected != null) 
		{
			selected.ToggleSelected (true);
		}
	}

	private class SearchRequest : SearchRequest5<SelectableModel>
	{
		public SearchRequest(SimpleFilterViewImpl5 view , int orderId = 0): base(view , orderId) {}

		public override bool MatchFilter(SelectableModel item)
		{
			// An empty query matches every item; otherwise nameStr must contain the query,
			// ignoring case.
			if(StringRequest == string.Empty)
			{
				return true;
			}

			return item.data.nameStr.ToLower().Contains(StringRequest.ToLower());
		}
	}
}
