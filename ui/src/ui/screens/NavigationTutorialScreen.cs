/*
 * Drives the navigation tutorial screen by setting the title and keeping the show-on-startup
 * toggle and the navigation-mode radio group in step with the settings in both directions. The
 * movie element is pointed at a video and a preview chosen by navigation mode and platform. Movie
 * events set the play/pause toggle, and the movie stops when the screen is minimized and refreshes
 * when it is shown again. On touch platforms the mode panel and the play/pause control are
 * disabled, and the content moves up by the panel's height.
 */
using aux;
using settings;
using ui.common;
using UnityEngine;

namespace ui.screens
{
    public class NavigationTutorialScreen : TutorialScreen
    {
        [SerializeField]
        private Element titleElement = null;

        [SerializeField]
        private ToggleButton showOnStartupButton = null;

        [SerializeField]
        private Area getStartedButton = null;

        [SerializeField]
        private MovieElement movieCanvas = null;

        [SerializeField]
        private ToggleButton playPauseElement = null;

        [SerializeField]
        private Area centerContainer = null;

        [SerializeField]
        private Area navigationModePanel = null;

        [SerializeField]
        private RadioGroup navigationModeRadioGroup = null;

        /// <summary>
        /// Format slots are help version, source name, then file extension including its dot.
        /// </summary>
        private const string videoTutorialUrl = "https://static.vendor.example/help/Tutorials/{0}/{1}.tutorial{2}";
        private const string tutorialPreviewUrl = "https://static.vendor.example/help/Tutorials/{0}/{1}.tutorial.preview{2}";

        private void ChangeVideoUrl(NavigationModeEnum mode)
        {
            // The source name is "navigation." plus the lower-cased mode name, with ".touch"
            // appended on touch platforms; those platforms get MP4 and others OGG, and the preview
            // is always JPG.
            var platform = TouchInput.TouchablePlatform ? ".touch" : string.Empty;
            var sourceName = string.Format("navigation.{0}{1}", mode.ToString().ToLower(), platform);
            var ext = TouchInput.TouchablePlatform ? ".mp4" : ".ogg";
            string previewExt = ".jpg";
            movieCanvas.PreviewUrl = string.Format(tutorialPreviewUrl, UserText.helpVersion, sourceName, previewExt);
            movieCanvas.MovieUrl = string.Format(videoTutorialUrl, UserText.helpVersion, sourceName, ext);
        }

        protected override void Start()
        {
            base.Start();
            titleElement.Title = TouchInput.TouchablePlatform ? 
				UserText.NavigationTutorialForTabletsTitle 
				: 
				UserText.NavigationTutorialTitle
			;
            Singleton<SettingsService>.Instance.CurrentSettings.OnChangedTutorialShowOnStartup += OnChangedTutorialShowOnStartupHandler;
            // Called once with the current value so the toggle is correct before any change event
            // arrives.
            OnChangedTutorialShowOnStartupHandler(Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup);

            getStartedButton.clickCallback += () => 
			{
                Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
                Singleton<IssueTrackerScreen>.Instance.FireSelectedIssueChanged();
			};

            // Flips the stored setting, and the change event then updates the toggle, so the
            // button state follows the setting rather than the click.
            showOnStartupButton.clickCallback += () =>
                Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup =
                    !Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup;

            movieCanvas.OnMoviewChanged += () => playPauseElement.CurrentState = 0; 
	        movieCanvas.OnPlayed += () => { 
				playPauseElement.CurrentState = 1; 
				playPauseElement.enabled = true;
			};
            movieCanvas.OnStopped += () => { 
	            playPauseElement.CurrentState = 0; 
	            playPauseElement.enabled = false;
			};
            movieCanvas.OnPaused += () => playPauseElement.CurrentState = 0;

            playPauseElement.clickCallback += movieCanvas.Play;

            // An item's Id is cast directly to NavigationModeEnum, so item Ids must match the enum
            // values; no selection maps to None.
            navigationModeRadioGroup.OnSelectedItemChanged += 
				(item) => Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = 
					(item == null) ? 
						NavigationModeEnum.None : 
						(NavigationModeEnum)item.Id
			;

            Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += OnNavigationModeChangedHandler;
            // Run once with the current mode so the radio selection and the movie URLs are set at
            // start.
            OnNavigationModeChangedHandler(NavigationModeEnum.None, Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode);

            if (TouchInput.TouchablePlatform)
            {
                navigationModePanel.setEnabled(false);
                playPauseElement.setEnabled(false);
                // Moves the content up by the height of the hidden mode panel.
                centerContainer.margin.top -= (int)navigationModePanel.rect.height;
            }
        }

        private void OnNavigationModeChangedHandler(NavigationModeEnum from, NavigationModeEnum to)
        {
            navigationModeRadioGroup.SelectedItemId = (int) to;
            ChangeVideoUrl(to);
        }

        protected override void OnVisibleHasBeenChanged(bool minimized)
        {
            if (minimized)
                movieCanvas.Stop();
            else
                movieCanvas.Refresh();
        }

        private void OnChangedTutorialShowOnStartupHandler(bool value)
        {
            showOnStartupButton.CurrentState = value ? 1 : 0;
        }
    }
}
