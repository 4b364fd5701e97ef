/*
 * Animatable that slides the gallery holder's right margin between an expanded and a collapsed
 * width, with Collapsed stored as the original state. From and Target swap with that state.
 * SetTarget applies the final margin through setMargin and refreshes the controller's view. Any
 * transition to a screen other than the sheets gallery expands it, except transitions to modal or
 * message boxes.
 */
using UnityEngine;

using iGUI;

using ui.common;

using application.logic;


namespace ui.screens.gallery.mvc
{
	public sealed class GalleryRightShiftAnimation : Animatable
	{
		#region [ fields ]

		[SerializeField] private bool _collapsed;
		[SerializeField] private int expandedMargin;
		[SerializeField] private int collapsedMargine;
		[SerializeField] private GalleryScrollView controller;

		/// <summary>
		/// One shared instance is reused by every call with only right overwritten, so each result
		/// must be consumed before the next call.
		/// </summary>
		private static RectOffset _tmpRectOffset =
		    new RectOffset ();

		#endregion

		#region [ properties ]

		protected override bool HideInOriginalState { get { return false; } }

		protected override bool _originalState
		{
			get { return _collapsed; }
			set { _collapsed = value; }
		}

		public bool Collapsed
		{
			get { return OriginalState; }
			set { OriginalState = value; }
		}

		private int FromMargin 
		{
			// Example: with Collapsed true the margin runs from expandedMargin to
			// collapsedMargine; with Collapsed false it runs the other way.
			get { return Collapsed ? expandedMargin : collapsedMargine; }	
		}

		private int TargetMargin
		{
			get { return Collapsed ? collapsedMargine : expandedMargin; }			
		}

		protected override object From
		{
			get { return FromMargin; }
		}

		protected override object Target
		{
			get { return TargetMargin; }
		}

		#endregion

		#region [ methods ]

		protected override void SetFrom ()
		{
			updateMargin (FromMargin);
		}

		protected override void SetTarget ()
		{
			Holder.setMargin (makeRectOffset (TargetMargin));
			controller.Refresh (false);
		}

		private void updateMargin (int margin)
		{
			Holder.margin.right = margin;
		}

		private RectOffset makeRectOffset (int right)
		{
			_tmpRectOffset.right = right;

			return _tmpRectOffset;
		}

		#endregion

		#region [ callbacks ]

		protected override void Awake ()
		{
			base.Awake ();

			// Holds the name of updateMargin, so renaming that method requires changing this
			// string.
			onUpdateName = "updateMargin";
		}

		protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to)
		{
			if (to == ScreensEnum.MODAL_BOX ||
			    to == ScreensEnum.MEASSAGE_BOX
			)
				return;

			if (to != ScreensEnum.SHEETS_GALLERY_SCREEN)
				Collapsed = false;
		}

		#endregion
	}
}
