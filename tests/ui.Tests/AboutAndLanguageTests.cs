/*
 * Drives a freshly started demo viewer from the login screen into 3D mode, through the navigation
 * mode question and into the about window, checking the screen state after each step. It then
 * checks localization: the number of languages, that changing the language setting also changes
 * the localizer's language and culture, and that an unknown language name is refused.
 */
using System.Linq;
using application.logic;
using Daltalia.Localization;
using settings;
using Xunit;

namespace ui.Tests
{
	/// <summary>The about window, the navigation tutorial, the languages.</summary>
	public class AboutAndLanguageTests
	{
		[Fact]
		public void AboutAndTutorialOpen_AndTheLanguageSwitches()
		{
			InViewer.Run(viewer =>
			{
				// The login screen counts as ready only once its log line appears, so the demo
				// button is not clicked before it exists.
				Assert.True(viewer.FramesUntil(() => viewer.Log.Contains("LoginScreen shown")));
				Parts.Click(viewer.Find<ui.screens.LoginScreen>(), "demoButton");
				Assert.True(viewer.FramesUntil(() => FeaturesController.Instance.CurrentState == ScreensEnum.SCENE_SCREEN));
				Parts.Click(viewer.Find<SuperTopToolbar>(), "mode3d");
				Assert.True(viewer.FramesUntil(() => FeaturesController.Instance.CurrentState == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN));
				var question = viewer.Find<ui.screens.SelectNavigationModeScreen>();
				Parts.Click(question, "navigationTutorialLinkElement");
				// In the test viewer, opening the tutorial link shows up only as an OpenURL line
				// in the log.
				Assert.Contains("OpenURL: https://www.vendor.example/support/tutorials/navigation", viewer.Log);
				Parts.Click(question, "nextButton");
				viewer.Frames(5);

				Parts.Click(viewer.Find<SuperTopToolbar>(), "about");
				viewer.Frames(5);
				Assert.Equal(ScreensEnum.ABOUT_SCREEN, FeaturesController.Instance.CurrentState);
				Assert.False(viewer.Find<AboutWindow>().Minimized);

				// one language file for each language the settings offer, each key its own text
				var localization = LocalizationImpl.Instance;
				// Eight languages are expected, one for each language the settings offer.
				Assert.Equal(8, localization.GetLanguagesList().Count());
				SettingsService.Instance.CurrentSettings.CurrentLanguage = SupportedLanguageEnum.German;
				Assert.Equal("German", localization.CurrentLanguage.id);
				Assert.Equal("de-DE", localization.currentCulture.Name);
				Assert.Equal("Opening scene", aux.UserText.OpeningScene);
				Assert.True(localization.CanLocalize("Opening scene"));

				// An unknown name returns false, leaves German as the current language and is
				// reported in the log.
				Assert.False(localization.SetCurrentLanguage("Klingon"));
				Assert.Equal("German", localization.CurrentLanguage.id);
				Assert.Contains("Localization has no language \"Klingon\"", viewer.Log);
			});
		}
	}
}
