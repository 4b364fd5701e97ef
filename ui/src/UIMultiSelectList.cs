/*
 * Scrolled list of named items with independent toggles. Each item becomes a ToggleModel5 whose
 * click flips its state and raises OnSelectedChanged. Items are checked against the filter when
 * added, and listBuilder is marked dirty after any change to the item list. Selection is set by
 * reference or by name and read back as the selected data in list order.
 */
using System;
using System.Collections.Generic;

public class UIMultiSelectList : FilteredScroll<TogglesListBuilder5, ToggleModel5, ToogleIView5>
{
	public event Action OnSelectedChanged = delegate ()
		{
			return;
		};
	
	/// <summary>
	/// Replaces all items; the selection starts empty and OnSelectedChanged fires once.
	/// </summary>
	public void Reset(List<IGotName> dataList)
	{
		Clear();
		for (int i = 0; i < dataList.Count; i++)
		{
			AddNew(dataList[i]);
		}
		OnSelectedChanged();
		listBuilder.SetDirty();
	}
	
	public void Clear()
	{
		items.ForEach(delegate(ToggleModel5 it)
			{
				it.Release();
			});
		items.Clear();
		listBuilder.SetDirty();
	}
	
	public void Add(IGotName data)
	{
		AddNew(data);
	}
	
	public void ClearSelection()
	{
		foreach (ToggleModel5 current in items)
		{
			current.state = false;
			current.Refresh();
		}
		OnSelectedChanged();
	}
	
	private void AddNew(IGotName data)
	{
		ToggleModel5 toggleModel = new ToggleModel5(data);
		toggleModel.OnClick += delegate()
			{
				HandleClick(toggleModel);
			};
		// Filter state is set when the item is added.
		toggleModel.isFiltered = !filter.PassFilter(toggleModel);
		items.Add(toggleModel);
		listBuilder.SetDirty();
	}

	/// <summary>
	/// Only marks matches as selected, and other items keep their state. Matching is by reference;
	/// unknown entries are skipped, and the event fires once even if nothing matched.
	/// </summary>
	public void Select(List<IGotName> dataList)
	{
		using (List<IGotName>.Enumerator enumerator = dataList.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				IGotName data = enumerator.Current;
				ToggleModel5 toggleModel = items.Find(delegate(ToggleModel5 t)
					{
						return t.data == data;
					});
				if (toggleModel != null)
				{
					toggleModel.state = true;
					toggleModel.Refresh();
				}
			}
		}
		OnSelectedChanged();
	}
	
	/// <summary>
	/// Matches by nameStr; with duplicate names only the first item found is selected.
	/// </summary>
	public void SelectByName(List<string> dataList)
	{
		using (List<string>.Enumerator enumerator = dataList.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				string data = enumerator.Current;
				ToggleModel5 toggleModel = items.Find(delegate(ToggleModel5 t)
					{
						return t.data.nameStr == data;
					});
				if (toggleModel != null)
				{
					toggleModel.state = true;
					toggleModel.Refresh();
				}
			}
		}
		OnSelectedChanged();
	}
	
	public bool Exists(string name)
	{
		return items.Exists(delegate(ToggleModel5 t)
			{
				return t.data.nameStr == name;
			});
	}
	
	public List<IGotName> GetSelected()
	{
		return items.FindAll(delegate(ToggleModel5 t)
			{
				return t.state;
			}).ConvertAll<IGotName>(delegate(ToggleModel5 t2)
			{
				return t2.data;
			});
	}
	
	private void HandleClick(ToggleModel5 model)
	{
		model.state = !model.state;
		model.Refresh();
		OnSelectedChanged();
	}
}
