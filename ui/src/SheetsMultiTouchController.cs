/*
 * Multi-touch controller active on the sheet full-view screen, for a screenshot-opened scene, or
 * while issue markup shows, including over UI elements.
 */
using application.logic;
using ui.screens;
using aux;

public class SheetsMultiTouchController : MultiTouchController
{
	protected override bool IsActiveOverUIElement
	{
		get
		{
			return true;
		}
	}

	public override bool ControllerIsActive()
	{
		return aux.Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SHEET_FULLVIEW_SCREEN
			|| aux.Singleton<SceneScreen>.Instance.OpenedWithScreenshot()
			|| Singleton<GUICreateIssueMarkup>.Instance.Visible;
	}
}
