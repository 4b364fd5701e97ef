using System;
using System.Collections;
using System.Collections.Generic;
using iGUI;
using UnityEngine;
using Daltalia.Localization;
using ui.common;

namespace ui.common
{
	[RequireComponent(typeof(Area))]
	public class ComboBox : MonoBehaviour
	{
		private Area Container;
		private bool _expanded;
		private bool? expandedAtPress;
		public event Action<bool> OnExpandedChanged;
		
		[SerializeField]
		protected Area expandButton;

		[SerializeField]
		private RadioGroup itemsGroup;

		public bool Expanded
		{
			get { return _expanded; }
			set
			{
				// Setting the same value raises no event, so listeners only ever see real changes.
				if (_expanded == value)
					return;

				_expanded = value;

				if (OnExpandedChanged != null)
					OnExpandedChanged(_expanded);
			}
		}

		public RadioGroup Items
		{
			get { return itemsGroup; }
		}

		

		protected virtual void Awake()
		{
			Container = GetComponent<Area>();
		}

		protected virtual void Start()
		{
			// Empty handlers are attached so the holder has click listeners of its own; clicks
			// inside the open list are then handled by it rather than falling through to whatever
			// lies beneath.
			itemsGroup.Holder.clickCallback += () => {};
			itemsGroup.Holder.clickCallbackWithDetails += (details) => {};
			itemsGroup.Holder.doubleClickCallback += () => {};
			// A click outside the list folds it only after a short delay, so the click event has
			// finished bubbling first.
			itemsGroup.Holder.OnExternalClick += () => StartCoroutine(FoldWithDelay());

			itemsGroup.OnItemClicked += (item) => Expanded = false;
			// The 0.2 s delay lets the outside-click fold run first; the new state is taken at the
			// press, so a click on the expand button while the list is open folds it and keeps it folded.
			expandButton.onHot += () => expandedAtPress = Expanded;
			expandButton.clickCallback += () => StartCoroutine(ToggleWithDelay(0.2f));
			OnExpandedChanged += (expanded) => Refresh();
		}

		public virtual bool Interactable
		{
			set { Passive = !value; }
		}

		public bool Passive
		{
			set { Container.Passive = value; }
		}

		public bool Blocked
		{
			set { Container.Blocked = value; }
		}

		private IEnumerator ToggleWithDelay(float delay = 0.0f)
		{
			bool target = !(expandedAtPress ?? Expanded);
			expandedAtPress = null;
			yield return new WaitForSeconds(delay);

			Expanded = target;
		}

		private IEnumerator FoldWithDelay()
		{
			yield return new WaitForSeconds(0.1f); // Wait to bubbling events is complete

			Expanded = false;
		}

		protected virtual void Refresh()
		{
			itemsGroup.Holder.setEnabled(Expanded);
		}
	}
}
