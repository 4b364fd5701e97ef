/*
 * Lets the user choose a navigation mode: radio clicks write the mode to the settings, and a
 * settings change or the screen being shown again re-selects the matching item. The next button
 * clears ShowNavigationModeOn3D and runs onFinish once. The screen shows only for its own screen
 * state and ignores message and modal boxes.
 */
using application.logic;
using aux;
using settings;
using System;
using ui.common;
using UnityEngine;

namespace ui.screens
{
    public class SelectNavigationModeScreen : ui.common.Screen
    {
        public static SelectNavigationModeScreen Instance { get { return aux.Singleton<SelectNavigationModeScreen>.Instance; } }
        [SerializeField]
        private Area nextButton = null;

        [SerializeField]
        private RadioGroup navigationModeRadioGroup = null;

        [SerializeField]
        private Area navigationTutorialLinkElement = null;

        /// <summary>
        /// Invoked when next is pressed and then cleared, so a later press does not repeat it.
        /// </summary>
        public Action onFinish;

        private string NavigationTutorialUrl
        {
            get { return "https://www.vendor.example/support/tutorials/navigation"; }
        }

        #region Constructors

        protected override void Awake()
        {
            base.Awake();

            nextButton.clickCallback += () => { Singleton<SettingsService>.Instance.CurrentSettings.ShowNavigationModeOn3D = false; if (onFinish != null) { onFinish(); onFinish = null; } };

            // A null item maps to None; otherwise the item Id is cast directly to
            // NavigationModeEnum.
            navigationModeRadioGroup.OnItemClicked += (item) => Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = (item == null) ? NavigationModeEnum.None : (NavigationModeEnum)item.Id;

            navigationTutorialLinkElement.clickCallback += () => { Application.OpenURL(NavigationTutorialUrl); };

            Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += (from, to) => Refresh();
            OriginalStateChanged += (bool minimized) => { if (!minimized) Refresh(); };
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;
            // Arriving from the scene screen slides vertically; any other origin fades.
            AnimationType = from == ScreensEnum.SCENE_SCREEN ? AnimationEnum.Vertical : AnimationEnum.Fade;
            Minimized = !(to == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN);
        }

        #endregion

        #region Methods

        private void Refresh()
        {
            navigationModeRadioGroup.SelectedItemId = (int) Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode;
        }

        #endregion
    }
}
