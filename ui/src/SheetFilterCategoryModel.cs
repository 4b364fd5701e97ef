/*
 * Models one filter category: a list of named SheetFilterItemModel entries, a count of the
 * selected ones, and a bound view that is optional. Refresh makes the items match a list of names.
 * It releases entries that are gone and creates new ones wired so that a click toggles their state
 * and a state change raises OnChange. The caption is optionally localized and translated again on
 * each language change. Expanded combines a flag set by the user with one set from values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Daltalia.Localization;

public class SheetFilterCategoryModel : ViewModelBase<SheetFilterCategoryView>, IGotName
{
	public string name
	{
		get; private set;
	}

	private string _showName;
	public string nameStr
	{
		get
		{
			return this._showName;
		}
	}

	private bool _DrawTopBorder;
	private bool _DrawBottomBorder;

	//-------------------------------------

	// внешняя функция для фильтрации. Обновляется из вне.
	public Func<DocumentNode, bool> matchFilter;

	//-- external --------------

	private bool localizeCategories;
	private bool localizeCaption;

	public List<SheetFilterItemModel> items = new List<SheetFilterItemModel>();
	public int selectedCount = 0;

	//--------------------------

	private static LocalizationImpl _localizer;
	/// <summary>
	/// One localizer is fetched lazily from the singleton and shared by every instance.
	/// </summary>
	private static LocalizationImpl localizer
	{
		get
		{
			if (_localizer == null)
			{
				_localizer = aux.Singleton<LocalizationImpl>.Instance;
			}
			return _localizer;
		}
	}

	//========================

	public bool ExpandedByUser
	{
		get; set;
	}

	public bool ExpandedByValue
	{
		get; set;
	}

	/// <summary>
	/// True if either flag is set; assigning writes both, so setting false collapses the category
	/// whatever the user chose.
	/// </summary>
	public bool Expanded
	{
		get
		{
			return this.ExpandedByUser || this.ExpandedByValue;
		}
		set
		{
			ExpandedByUser = ExpandedByValue = value;
		}
	}

	public bool DrawTopBorder
	{
		get
		{
			return _DrawTopBorder;
		}
		set
		{
			this._DrawTopBorder = value;
			// The value is kept even without a view; RefreshView reapplies only DrawTopBorder, so
			// the bottom border reaches a view only through this setter.
			if (this.View != null)
			{
				this.View.DrawTopBorder = value;
			}
		}
	}

	public bool DrawBottomBorder
	{
		get
		{
			return _DrawBottomBorder;
		}
		set
		{
			this._DrawBottomBorder = value;
			if (this.View != null)
			{
				this.View.DrawBottomBorder = value;
			}
		}
	}

	public event Action OnExpandCollapse = delegate { };
	public event Action OnClear = delegate { };
	public event Action OnChange = delegate { };

	//-------------------

	public SheetFilterCategoryModel(string name, bool localizeCaption, bool localizeCategories)
	{
		this.name = name;

		this.localizeCategories = localizeCategories;
		this.localizeCaption = localizeCaption;

		if (this.localizeCaption)
		{
			LocalizeCaption();
			// On each language change the caption is translated again and the view redrawn.
			localizer.OnLanguageWasChanged += () =>
			{
				LocalizeCaption();
				this.RefreshView();
			};
		}
		else
		{
			this._showName = name;
		}
	}

	private void LocalizeCaption()
	{
		this._showName = localizer.Localize(name);
	}


	public bool Refresh(List<string> newList)
	{
		// Returns true when a removed item was selected: with A (selected) and B, the list [B, C]
		// releases A, adds C and returns true.
		bool unselectedDirty = false;
		// Remove deprecated fields
		for (int i = this.items.Count - 1; i >= 0; i--)
		{
			SheetFilterItemModel item = this.items[i];
			if (!newList.Exists((s) => { return s == item.name; }))
			{
				if (item.state)
				{
					unselectedDirty = true;
				}

				item.Release(); 
				this.items.RemoveAt(i);
			}
		}

		// Detect which one to add
		List<string> toAdd = new List<string>();
		for (int i = 0; i < newList.Count; i++)
		{
			string nName = newList[i];
			// Only items that already existed are checked, so a name listed twice in newList is
			// added twice.
			if (!this.items.Exists((s) => { return (s.name == nName); }))
			{
				toAdd.Add(nName);
			}
		}

		// Add new items
		foreach (string newName in toAdd)
		{
			SheetFilterItemModel newFilter = new SheetFilterItemModel(newName, this.localizeCategories);

			// Each handler captures its own newFilter, so clicks route to the right item.
			newFilter.OnClick += () => { this.HandleOnClick(newFilter); };
			newFilter.OnStateChanged += () => { this.OnStateChanged(newFilter); };

			this.items.Add(newFilter);
		}

		// Recompute selected count and refresh items
		this.RefreshSelectedCount();
		this.RefreshView();

		return unselectedDirty;
	}

	private void OnStateChanged(SheetFilterItemModel filter)
	{
		this.OnChange();
	}

	private void HandleOnClick(SheetFilterItemModel filter)
	{
		// A click flips the item's state, recounts the selection and redraws.
		filter.SetState(!filter.state);
		this.RefreshSelectedCount();

		this.RefreshView();
	}

	private void RefreshSelectedCount()
	{
		this.selectedCount = items.FindAll((f) => { return f.state; }).Count();
	}


	/// <summary>
	/// Releases the item views but keeps the items in the list.
	/// </summary>
	public void ReleaseItems()
	{
		for (int i = 0; i < this.items.Count; i++)
		{
			this.items[i].Release();
		}
	}

	//-----------------------

	public void Clear()
	{
		// Deselects every item and recounts; neither OnClear is raised nor the view refreshed
		// here.
		for (int i = 0; i < this.items.Count; i++)
		{
			this.items[i].SetState(false);
		}
		RefreshSelectedCount();
	}

	//-------------------------

	public void ViewRefresh()
	{
		this.RefreshView();
	}

	override protected void RefreshView()
	{
		if (this.View != null)
		{
			// Handlers are reset before subscribing again, so repeated refreshes do not stack
			// duplicate callbacks.
			View.ResetEvents();
			View.Refresh(this);
			View.OnExpandCollapse += () => { this.OnExpandCollapse(); };
			View.OnClear += () => { this.OnClear(); };

			View.DrawTopBorder = this.DrawTopBorder;
		}
	}
}
