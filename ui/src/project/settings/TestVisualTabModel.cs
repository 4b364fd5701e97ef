/*
 * Keeps the visual settings only in fields, with no loading or saving. Each property setter
 * ignores a value equal to the current one; otherwise it stores the value, sets IsChanged and
 * raises OnModelWasChanged, so a subscribed view redraws after each edit. ApplyChanges and Revert
 * both only clear IsChanged and raise the same event; neither one restores or writes the values.
 */
using System;
using threading;

namespace project.settings
{
	/// <summary>
	/// In-memory model with no storage; every edit marks it changed and ApplyChanges never returns
	/// a process.
	/// </summary>
	public sealed class TestVisualTabModel : IVisualTabModel
	{
		#region IVisualTabModel
		private string _waterMarkPath;

		public String WatermarkFilePath
		{
			get { return _waterMarkPath; }
			set
			{
				// The comparison ignores case, so a change such as "A.png" to "a.png" is no edit,
				// and null against null also counts as equal.
				if (String.Compare(_waterMarkPath, value, true) == 0) {
					return;
				}
				_waterMarkPath = value;
				// Any differing value marks it changed, even one that sets a value back to its
				// earlier state.
				IsChanged = true;
				FierOnModelWasChanged();
			}
		}

		private bool _isSketchModeActive;

		public Boolean IsSketchModeActive
		{
			get { return _isSketchModeActive; }
			set
			{
				if (_isSketchModeActive == value) {
					return;
				}
				_isSketchModeActive = value;
				IsChanged = true;
				FierOnModelWasChanged();
			}
		}

		private int _sketchModeColor;

		public Int32 SketchModeColor
		{
			get { return _sketchModeColor; }
			set
			{
				if (_sketchModeColor == value) {
					return;
				}
				_sketchModeColor = value;
				IsChanged = true;
				FierOnModelWasChanged();
			}
		}

		private LineWidthEnum _lineWidth;

		public LineWidthEnum SketchModeLineWidth
		{
			get { return _lineWidth; }
			set
			{
				if (_lineWidth == value) {
					return;
				}
				_lineWidth = value;
				IsChanged = true;
				FierOnModelWasChanged();
			}
		}

		private bool _doesRetainBackground;

		public Boolean DoesRetainBackground
		{
			get { return _doesRetainBackground; }
			set
			{
				if (_doesRetainBackground == value) {
					return;
				}
				_doesRetainBackground = value;
				IsChanged = true;
				FierOnModelWasChanged();
			}
		}

        private bool _areShadowsActive;

        public bool AreShadowsActive
        {
            get { return _areShadowsActive; }
            set
			{
				if (_areShadowsActive == value) {
					return;
				}
				_areShadowsActive = value;
				IsChanged = true;
				FierOnModelWasChanged();
			}
        }

		#endregion

		#region IAVTabModel
		private event Action modelWasChanged;
		private void FierOnModelWasChanged()
		{
			// The null check covers the case with no subscribers, where invoking the delegate
			// would throw.
			if (modelWasChanged != null) modelWasChanged();
		}

		public event Action OnModelWasChanged
		{
			// The public event only forwards handlers to the private delegate, which
			// FierOnModelWasChanged invokes.
			add { modelWasChanged += value; }
			remove { modelWasChanged -= value; }
		}
		private bool _isChanged;
		public bool IsChanged
		{
			get { return _isChanged; }
			// Only this class can set or clear the flag; callers can read it but cannot reset it.
			private set
			{
				if (_isChanged == value) {
					return;
				}
				_isChanged = value;
			}
		}

		/// <summary>
		/// Just clears the change flag and notifies, so the tab reports changes applied.
		/// </summary>
		public ralvetoAsyncProcess ApplyChanges()
		{
			IsChanged = false;
			FierOnModelWasChanged();
			return null;
		}

		/// <summary>
		/// The edited values are kept; only the flag is cleared, so a view reading IsChanged sees
		/// no pending edits while still showing them.
		/// </summary>
		public void Revert()
		{
			IsChanged = false;
			FierOnModelWasChanged();
		}
		#endregion
	}
}
