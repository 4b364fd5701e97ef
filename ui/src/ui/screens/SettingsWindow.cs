/*
 * Settings screen that closes by reverting the feature state and switches between the settings
 * view and a quality-change confirmation view. It also keeps an opaque or transparent background.
 * WindowState is stored in PlayerPrefs and raises OnWindowStateWasChanged only on a real change,
 * and its handler updates the toggle button and the background animation. Quality changes pass
 * from qualitySettings to confirmationGui, which switches the views back when it finishes.
 */
using aux;
using application.logic;
using System;
using UnityEngine;
using System.Linq;
using iGUI;
using ui.common;

namespace ui.screens
{
    public sealed class SettingsWindow : ui.common.Screen
    {
        public static SettingsWindow Instance { get { return aux.Singleton<SettingsWindow>.Instance; } }
        public enum WindowStateEnum
        {
            None = -1,
            Opaque = 0,
            Transparent = 1
        }

        private const string SettingsWindowTransparencyKey = "SettingsWindowTransparencyKey";

        [SerializeField]
        private Area close;
        [SerializeField]
        private ToggleButton transparency;
        [SerializeField]
        private TransparencyAnimation backgroundTransparencyAnimation;
        [SerializeField]
        private QualityButtonsGroup qualitySettings;
        [SerializeField]
        private iGUIElement settingsContainer;
        [SerializeField]
        private SettingsConfirmationGUI confirmationGui;

        private WindowStateEnum _windowState;

        public event Action<WindowStateEnum> OnWindowStateWasChanged;

        public event Action<bool> CameraDisablingNeedWasChanged;

        protected override void Awake()
        {
            base.Awake();

            close.clickCallback += Close;

            transparency.clickCallback += (() =>
            {
                // Any state other than Opaque, including None, goes to Opaque; Opaque goes to
                // Transparent.
                WindowState = WindowState != WindowStateEnum.Opaque
                    ? WindowStateEnum.Opaque
                    : WindowStateEnum.Transparent;
            });

            confirmationGui.finished += (() =>
            {
                this.toggleViews(false);
            });

            qualitySettings.confirmQualityChange += ((q) =>
            {
                this.toggleViews(true);
                confirmationGui.HandleConfirmQualityChange(q);
            });

            OnWindowStateWasChanged += OnWindowStateWasChangedHandler;
        }

        protected override void Start()
        {
            base.Start();

            WindowState = (WindowStateEnum)PlayerPrefs.GetInt(SettingsWindowTransparencyKey, (int)WindowStateEnum.Opaque);
            // The setter raises no event when the stored value equals the field's default, Opaque.
            // The handler is therefore called directly to sync the button and background.
            OnWindowStateWasChangedHandler(WindowState);
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Opening a message box, modal box or modal screen on top leaves the window as it is.
            // Moving to any screen other than settings minimizes it.
            if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MODAL_SCREEN)
            {
                return;
            }
            Minimized = to != ScreensEnum.SETTINGS_SCREEN;
            RefreshTransparencyBtn();
        }

        private void Close()
        {
            aux.Singleton<FeaturesController>.Instance.RevertState();
        }

        private void toggleViews(bool confirmation)
        {
            aux.Singleton<SuperTopToolbar>.Instance.forceHide = confirmation;
            // Exactly one of the settings view and the confirmation view is enabled, and the top
            // toolbar is force-hidden while confirming.
            this.settingsContainer.enabled = !confirmation;
            this.confirmationGui.container.enabled = confirmation;
            // Subscribers get true when the settings view is hidden or the background is
            // transparent, and false otherwise.
            var res = !this.settingsContainer.enabled || backgroundTransparencyAnimation.Transparent;
            if(CameraDisablingNeedWasChanged != null)
            {
                CameraDisablingNeedWasChanged(res);
            }
        }

        private void OnWindowStateWasChangedHandler(WindowStateEnum state)
        {
            transparency.CurrentState = (int) state;

            backgroundTransparencyAnimation.Transparent = state == WindowStateEnum.Transparent;
        }

        private void RefreshTransparencyBtn()
        {
            // Transparency is offered only when SceneBuilder2 has an instance. Without one the
            // window is forced to Opaque, which the setter also saves to PlayerPrefs.
            transparency.setEnabled(SceneBuilder2.Instance != null);
            if (SceneBuilder2.Instance == null)
            {
                WindowState = WindowStateEnum.Opaque;
            }
        }

        public WindowStateEnum WindowState
        {
            get
            {
                return _windowState;
            }
            set
            {
                if(_windowState == value)
                {
                    return;
                }
                _windowState = value;

                PlayerPrefs.SetInt(SettingsWindowTransparencyKey, (int)_windowState);

                if (OnWindowStateWasChanged != null)
                {
                    OnWindowStateWasChanged(_windowState);
                }
            }
        }

    }
}
