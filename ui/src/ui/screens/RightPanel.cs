using aux;
using application.logic;
using ui.common;
using UnityEngine;

namespace ui.screens
{
	// Right panel of the application, holds different screens.
	public sealed class RightPanel : ChildHolderPanel
	{
		public static RightPanel Instance { get { return aux.Singleton<RightPanel>.Instance; } }
		// Toggle minimized state
		[SerializeField] private ToggleButton minimizeButton;

		// Start logic
		protected override void Start()
		{
			base.Start();

			// When left menu logic
			LeftPanel.Instance.OriginalStateChanged += (bool minimized) => { if (!minimized) Minimized = true; };

			// process minimize button
			minimizeButton.clickCallback += ToggleClicked;
			// Minimized shows NotPressed0 and expanded shows Pressed1, the same mapping as in
			// ToggleState.
			minimizeButton.CurrentState = Minimized ? 
				ToggleButton.State.NotPressed0 : ToggleButton.State.Pressed1;
		}

		// Logic for toggling the state
		private void ToggleClicked()
		{
			Minimized = !Minimized;
		}

		// Divert state toggling according to the current state
		protected override void ToggleState(bool minimized)
		{
			base.ToggleState(minimized);

			// Highlight the minimize button
			minimizeButton.CurrentState = minimized ? 
				ToggleButton.State.NotPressed0 : ToggleButton.State.Pressed1;

			// Take focus
			if (!minimized)
				LeftPanel.Instance.Minimized = true;
		}

		// Processing panel states
		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Modal and message boxes overlay the current screen, so the panel stays as it is.
			if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
				return;
			
			switch (to)
			{
				// Scene screen is default screen which doesn't need any right panel
				case ScreensEnum.SCENE_SCREEN:
				case ScreensEnum.PROGRESS_SCREEN:
				case ScreensEnum.OBSERVER_SCREEN:
				case ScreensEnum.INITIALIZATiON:
					// These screens need no side content, so the child is removed; every other
					// screen only minimizes the panel and keeps its child.
					Child = null;
					break;
				default:
					Minimized = true;
					break;
			}
		}
	}
}
