/// <summary>
/// Markup mode that handles gestures and adds quitting, delete-markup and after-quit hooks.
/// </summary>
public interface IMarkupMode : IGestureHandler
{
	void OnQuitting();

	void OnDeleteMarkup();

	void AfterQuit();
}
