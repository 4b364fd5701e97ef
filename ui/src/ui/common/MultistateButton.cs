using System;
using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// Button with numbered states: the current state picks the background image (stateImages)
	/// and which of the state views is shown; CurrentStateChanged tells the style controllers.
	/// </summary>
	public class MultistateButton : Element
	{
		/// <summary>
		/// The state numbers by the names the screens use.
		/// </summary>
		public static class State
		{
			public const int Up = 0, Over = 1, Down = 2;
			public const int NotPressed0 = 0, Pressed1 = 1;
			public const int Off = 0, On = 1, NORMAL = 0, CHECKED = 1, Clear = 0, Check = 1;
		}

		/// <summary>State names used by edit-mode toggles (ProjectsScreen): 0 normal, 1 activated.</summary>
		public static class ToggleMode
		{
			public const int NORMAL = 0, ACTIVATED = 1;
		}

		// Other names the screens give the same two states (0 off, 1 on).
		public const int NORMAL = 0, ACTIVE = 1;

		public static class eToggleButtonStates
		{
			public const int UP = 0, DOWN = 1;
		}

		public static class ToggleState
		{
			public const int OFF = 0, ON = 1;
		}

		public enum EState
		{
			_default = 0,
			on = 1
		}

		[SerializeField]
		private Texture2D[] stateImages;

		[SerializeField]
		private iGUI.iGUIElement[] stateViews;

		[SerializeField]
		private int currentState;

		public event Action<int> CurrentStateChanged;

		public int CurrentState
		{
			get { return currentState; }
			set
			{
				if (currentState == value)
					return;
				currentState = value;
				RefreshState();
				if (CurrentStateChanged != null)
					CurrentStateChanged(currentState);
			}
		}

		public override void onCreate()
		{
			base.onCreate();
			RefreshState();
		}

		private void RefreshState()
		{
			if (stateImages != null && currentState >= 0 && currentState < stateImages.Length && Style != null)
				Image = stateImages[currentState];
			if (stateViews != null)
				for (int i = 0; i < stateViews.Length; i++)
					if (stateViews[i] != null)
						stateViews[i].setEnabled(i == currentState);
		}
	}
}
