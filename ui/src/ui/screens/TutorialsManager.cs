/*
 * Reacts to the app entering the tutorial state. If tutorials are set to show on startup, the
 * navigation tutorial is un-minimized; otherwise the scene screen with the issue tracker opens at
 * the end of the frame.
 */
using application.logic;
using aux;
using System.Collections;
using ui.common;
using UnityEngine;

namespace ui.screens
{
    public sealed class TutorialsManager : MonoBehaviour
    {
        #region Methods

        private void Awake()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        private ui.common.Screen CurrentTutorial
        {
            get
            {
                return Singleton<NavigationTutorialScreen>.Instance;
            }
        }

        private void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;
            
            if (to != ScreensEnum.TUTORIAL_SCREEN)
                return;

            if (Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup)
                CurrentTutorial.Minimized = false;
            else
                StartCoroutine(ChaangeState());
        }

        /// <summary>
        /// Defers opening the scene screen to the end of the current frame instead of switching
        /// screens inside the state-change handler.
        /// </summary>
        private IEnumerator ChaangeState()
        {
            yield return new WaitForEndOfFrame();
            Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
        }

        #endregion

    }
}
