/*
 * Base for an inspector panel hosted on an Area: Awake finds that Area, links its enable callback
 * to Refresh and turns the close and delete button clicks into the OnWantsToBeClosed and OnDelete
 * events. Show stores a model and makes the panel visible only while that model is non-null.
 * Subclasses override Model, Refresh and GetComboboxes.
 */
using System;

using System.Collections.Generic;

using iGUI;

using ui.common;

using UnityEngine;

namespace markup {

	public class BaseInspector : MonoBehaviour, IInspector {

		[SerializeField]
		protected Element deleteTopBorder;

		[SerializeField]
		protected Element delete;

		[SerializeField]
		protected Element close;

		/// <summary>
		/// Both events start with an empty delegate, so firing them with no subscribers does not
		/// throw.
		/// </summary>
		public event Action OnWantsToBeClosed = delegate {

		};

		public event Action OnDelete = delegate {

		};

		public virtual IInspectorModel Model { get; set; }

		public virtual bool IsVisible {
			get { return holder.enabled; }
			set { holder.setEnabled(value); }
		}

		protected Area holder;

		protected virtual void Awake() {

			holder = GetComponent<Area>();

			// Refresh runs whenever the holder's enable callback fires, for example when Show
			// enables a hidden panel.
			holder.enableCallback += (e) => {
				Refresh();
			};

			close.clickCallback += () => {
				FireOnWantsToBeClosed();
			};

			delete.clickCallback += () => {
				FireOnDelete();
			};
		}

		public virtual void Show(IInspectorModel model) {
			this.Model = model;

			var wasVisible = IsVisible;

			IsVisible = Model != null;

			// If the panel was already visible, no enable step happens, so Refresh is called here
			// to show the new model.
			if (wasVisible == IsVisible && IsVisible) {
				Refresh();
			}
		}

		public void ForceRefresh() {
			Refresh();
		}

		protected virtual void Refresh() {

		}

		public virtual List<iGUIElement> GetComboboxes() {
			return new List<iGUIElement>();
		}

		private void FireOnWantsToBeClosed() {
			OnWantsToBeClosed();
		}

		private void FireOnDelete() {
			OnDelete();
		}

		/// <summary>
		/// Blocks or unblocks the delete button and its top border together.
		/// </summary>
		protected void ToogleDeletePassive(bool isBlocked) {
			deleteTopBorder.Passive = isBlocked;
			delete.Passive = isBlocked;
		}
	}
}
