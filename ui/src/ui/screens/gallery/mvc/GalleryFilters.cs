/*
 * Abstract filter component that plugs into the gallery's filter request set. Subclasses decide
 * activity and matching, and call FireOnFilterValueChanged when their values change so listeners
 * can re-filter.
 */
using System;
using UnityEngine;

using aux;


namespace ui.screens.gallery.mvc
{
	public abstract class GalleryFilters : MonoBehaviour, FilterRequest<GalleryElementModel>
	{
		#region [ properties ]

		public abstract bool IsActive { get; }
		public abstract bool AreFiltersPresent { get; }

		public virtual string NoMatchesFoundMessage
		{
			get { return UserText.NoMatchesFound; }
		}

		public abstract bool MatchFilter (GalleryElementModel item);
		public int OrderID { get; set; }
		#endregion

		#region [ fields ]

		private Action _onFilterValueChanged;

		#endregion

		#region [ events ]

		public event Action OnFilterValueChanged
		{
			add { _onFilterValueChanged += value; }
			remove { _onFilterValueChanged -= value; }
		}
		#endregion

		#region [ unity callbacks ]

		protected virtual void Awake()
		{
			// OrderID starts at 1 here, so subclasses overriding Awake must call the base to keep
			// it.
			OrderID = 1;
		}

		protected virtual void Start ()
		{}

		#endregion

		#region [ methods ]

		protected void FireOnFilterValueChanged()
		{
			if (_onFilterValueChanged != null)
				_onFilterValueChanged();
		}

		#endregion
	}
}
