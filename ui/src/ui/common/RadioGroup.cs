using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// Radio group of the iGUI screens: the RadioGroupItems below its area, keyed by Id, with at
	/// most one selected (-1: none); selecting an id that no item has changes nothing for the listeners. A click selects the item (when doesSelectItemOnClick) and
	/// raises OnItemClicked.
	/// </summary>
	[RequireComponent(typeof(Area))]
	public class RadioGroup : MonoBehaviour
	{
		[SerializeField]
		private bool doesSelectItemOnClick = true;

		private readonly List<RadioGroupItem> items = new List<RadioGroupItem>();
		private int selectedItemId = -1;

		public event Action<RadioGroupItem> OnSelectedItemChanged;
		public event Action<RadioGroupItem> OnItemClicked;

		public Area Holder { get; private set; }

		public bool Passive
		{
			get { return !Holder.Interactable; }
			set { Holder.Passive = value; }
		}

		public int SelectedItemId
		{
			get { return selectedItemId; }
			set
			{
				if (selectedItemId == value)
					return;
				selectedItemId = value;
				foreach (var item in items)
					item.Selected = item.Id == selectedItemId;
				// An id that no item has selects nothing and tells no one; -1 tells that nothing is selected.
				RadioGroupItem selected = SelectedItem;
				if (OnSelectedItemChanged != null && (selected != null || value == -1))
					OnSelectedItemChanged(selected);
			}
		}

		public RadioGroupItem SelectedItem
		{
			get { return items.Find(item => item.Id == selectedItemId); }
		}

		protected virtual void Awake()
		{
			Holder = GetComponent<Area>();
			items.AddRange(GetComponentsInChildren<RadioGroupItem>(true));
			foreach (var item in items)
				item.OnAction += OnActionHandler;
		}

		protected virtual void Start()
		{
			foreach (var item in items)
				item.Selected = item.Id == selectedItemId;
		}

		private void OnActionHandler(RadioGroupItem item)
		{
			if (doesSelectItemOnClick)
				SelectedItemId = item.Id;
			else
				item.Selected = item.Id == selectedItemId;
			if (OnItemClicked != null)
				OnItemClicked(item);
		}
	}
}
