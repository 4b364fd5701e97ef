using application.logic;
using ui.common;
using UnityEngine;

namespace ui.screens
{
	/// <summary>
	/// Left panel of the application: the main menu. Its toggle button opens and closes it; any
	/// change of screen closes it.
	/// </summary>
	public sealed class LeftPanel : Panel
	{
		public static LeftPanel Instance { get { return aux.Singleton<LeftPanel>.Instance; } }

		[SerializeField] private ToggleButton toggleButton;

		private void Start()
		{
			if (toggleButton == null)
				return;
			toggleButton.clickCallback += () => Minimized = !Minimized;
			OriginalStateChanged += minimized => toggleButton.CurrentState = minimized ? 0 : 1;
			toggleButton.CurrentState = Minimized ? 0 : 1;
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Modal and message boxes overlay the current screen, so the panel stays as it is.
			if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
				return;
			Minimized = true;
		}
	}
}
