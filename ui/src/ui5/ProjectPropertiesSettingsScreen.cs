/*
 * A screen that hosts the project settings tab and passes its appear and disappear steps on to it.
 * While the tab has a request running, the screen shows background activity and stops taking
 * input.
 */
using application.logic;
using UnityEngine;

namespace ui5 
{
    public sealed class ProjectPropertiesSettingsScreen : EditProjectScreen
    {
        [SerializeField] private ProjectSettingsTab contentPanelController;
        #region unity screen interface impl
        
        protected override void Awake()
        {
            base.Awake();
            
            this.ScreenState = ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN;
        }
        protected override void Start()
        {
            base.Start();
            // Subscribed in Start, after the base setup. It keeps the busy indicator and
            // interactivity in step with each change of the tab's request state.
            contentPanelController.OnIsRequestInProgressWasChanged += () =>
            {
                IsBackgroundTaskInProgress = contentPanelController.IsRequestInProgress;
                IsInteractable = !contentPanelController.IsRequestInProgress;
            };
        }

        protected override void WillDisappear()
        {
            // Input is blocked as soon as the screen starts to leave, and the base method is not
            // called.
            IsInteractable = false;
        }

        protected override void DidDisappear()
        {
            base.DidDisappear();
            contentPanelController.ViewDidDisappear();
        }

        protected override void WillAppear()
        {
            base.WillAppear();
            // Opens the tab, which starts loading the team or the page data, before the screen has
            // finished appearing.
            contentPanelController.ViewWillAppear();
        }
        protected override void DidAppear()
        {
            this.Refresh();
        }

        protected override void ResetView()
        {
            base.ResetView();
        }
        protected override void Refresh()
        {
            base.Refresh();

            // Reads the tab's current state directly, so the screen is right even when no change
            // event has fired since it appeared.
            IsBackgroundTaskInProgress = contentPanelController.IsRequestInProgress;
            IsInteractable = !contentPanelController.IsRequestInProgress;
        }

        #endregion
    }
}
