/*
 * Labels itself with the scenes-and-scheduler settings screen state during Awake, then relays the
 * appear, disappear and reset steps of the base screen lifecycle to an inspector-assigned tab
 * controller. Each relay runs only after the base step has finished.
 */
using application.logic;
using ui.screens;
using ImportAndSync;
using UnityEngine;

namespace ui5
{
    public  sealed class ScenesAndScheluderProjectScreen : EditProjectScreen
    {
        #region Serialized Fields
        /// <summary>
        /// Assigned in the Unity inspector; every lifecycle override uses it without a null check.
        /// </summary>
        [SerializeField]
        private ImportAndSyncTab contentPanelController;
        #endregion

        #region Unity Lifecycle
        protected override void Awake()
        {
            base.Awake();
            // Assigned after base.Awake, so this value replaces anything base.Awake stores in
            // ScreenState.
            ScreenState = ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN;
        }

        protected override void Start()
        {
            base.Start();
        }
        #endregion

        #region Screen lifecycle   
        /// <summary>
        /// Each screen lifecycle step runs the base screen first, then forwards it to the tab
        /// content.
        /// </summary>
        protected override void WillDisappear()
        {
            base.WillDisappear();
            contentPanelController.ViewWillDisappear();
        }

        protected override void DidDisappear()
        {
            base.DidDisappear();
            contentPanelController.ViewDidDisappear();
        }

        protected override void WillAppear()
        {
            base.WillAppear();
            contentPanelController.ViewWillAppear();
        }

        protected override void DidAppear()
        {
            base.DidAppear();
            contentPanelController.ViewDidAppear();
        }

        protected override void ResetView()
        {
            base.ResetView();
            // Clears the tab content after the base view is reset.
            contentPanelController.Reset();
        }

        protected override void Refresh()
        {
            // Unlike the other steps, Refresh is not passed on to the tab.
            base.Refresh();   
        }
        #endregion
    }
}
