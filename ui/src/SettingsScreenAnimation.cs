/*
 * Drives a tabbed settings panel with one button and one screen per tab and a selection border
 * under the active button. Start picks the opening tab, sizes and places the enabled buttons, and
 * hooks their clicks to AnimateTo. AnimateTo moves the target screen one screen-width to the side
 * and starts the Animate coroutine, which slides the container and border and then calls ResetOn
 * to snap to the final layout. settingScreens and switchButtons are indexed by Settings values, so
 * both lists must follow the enum order.
 */
using iGUI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ui.common;
using Object = UnityEngine.Object;
using Screen = UnityEngine.Screen;

[RequireComponent(typeof(iGUIContainer))]
public class SettingsScreenAnimation : MonoBehaviour
{
    public enum Settings
    {
        GENERAL=0,
        NAVIGATION,
        GRAPHICS,
        CAMERA,
        IGLOO
    }

    /// <summary>
    /// The setter writes the tab index to PlayerPrefs only when the value changes. Start assigns
    /// _current directly, so the tab chosen at startup is not saved.
    /// </summary>
    private Settings Current
    {
        get
        {
            return _current;
        }
        set
        {
            if(_current == value) {
                return;
            }
            _current = value;

            PlayerPrefs.SetInt(ActiveSettingsTabKey, icurrent);
        }
    }
    private int icurrent
    {
        get
        {
            return (int) Current;
        }
    }

    [SerializeField]
    private List<iGUIContainer> settingScreens;
    [SerializeField]
    private List<iGUIElementController> switchButtons; 

    [SerializeField] private iGUIElement selectionBorder;

    [SerializeField]
    private Area resetButton;

    private iGUIContainer container;

    private const string ActiveSettingsTabKey = "ActiveSettingsTabKey";

    /// <summary>
    /// True while Animate runs; AnimateTo ignores clicks while it is set, so two slides never
    /// overlap.
    /// </summary>
    private bool animationIsRunning;

    private Settings _current = Settings.CAMERA;

    private void Awake()
    {
        resetButton.clickCallback += HandleResetClick;
    }

    private void HandleResetClick()
    {
        // Current is read when OK is pressed, so this resets whichever tab is active at that
        // moment. Cancelling does nothing.
        Action<bool> onOkClick = (ok => {
             if (!ok)
             {
                 return;
             }

            switch (Current)
            {
                case Settings.CAMERA:
                    SettingsService.Instance.ResetCamera();
                    break;
                case Settings.GRAPHICS:
                    SettingsService.Instance.ResetGraphics();
                    break;
                case Settings.NAVIGATION:
                    SettingsService.Instance.ResetInput();
                    break;
                case Settings.IGLOO:
					SettingsIgloo.Instance.Reset();
                    break;
                case Settings.GENERAL:
                    Debug.LogError("TODO");
                    break;
            }
        });
        // The English tab name is passed through Localize and inserted into the confirmation text.
        // The fallback "Current" is kept only if no case matches.
        string currentSettings = "Current";
        switch(Current)
        {
            case Settings.CAMERA:
                currentSettings = "Camera";
                break;
            case Settings.GRAPHICS:
                currentSettings = "Graphics";
                break;
            case Settings.NAVIGATION:
                currentSettings = "Navigation";
                break;
            case Settings.GENERAL:
                currentSettings = "General";
                break;
            case Settings.IGLOO:
                    currentSettings = "Igloo";
                    break;
        }

        Daltalia.Localization.LocalizationImpl impl = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance;
        string mesg = string.Format(aux.UserText.resetSettingsConfirmation, impl.Localize(currentSettings));
        aux.Singleton<MessageBoxWindow>.Instance.ShowConfirmation(mesg, onOkClick);
    }

    private void Start()
	{
		container = GetComponent<iGUIContainer>();

		bool iglooModeIsActive = aux.Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive;
		// The igloo tab button is enabled only in igloo mode. This must run before the fallback
		// check below, which rejects any tab whose button is disabled.
		switchButtons[(int)Settings.IGLOO].container.enabled = iglooModeIsActive;

		// Igloo mode always opens the igloo tab; otherwise the saved tab is used, with GRAPHICS as
		// the default. An out-of-range saved value, or a tab whose button is disabled (such as a
		// saved IGLOO outside igloo mode), falls back to GRAPHICS.
		int tIndex = iglooModeIsActive ? (int) Settings.IGLOO : PlayerPrefs.GetInt(ActiveSettingsTabKey, (int) Settings.GRAPHICS);
        if(tIndex < 0 || tIndex >= switchButtons.Count || !switchButtons[tIndex].container.enabled)
        {
            _current = Settings.GRAPHICS;
        }
        else
        {
            _current = (Settings)(tIndex);
        }

        int streachisedButtons = 0;
        for(int i = 0; i < switchButtons.Count; ++i)
        {
            if(switchButtons[i].container.enabled)
            {
                ++streachisedButtons;
            }
        }

        // Integer division of 768 among the enabled buttons; for example, four enabled buttons get
        // 192 each.
        int buttonWidth = 768 / streachisedButtons;
        selectionBorder.setWidth(buttonWidth);
        // With a single enabled button, no click handlers are attached and that button's width and
        // position are left unchanged.
        if (streachisedButtons > 1)
        {
            float farOffset = streachisedButtons - 1;
            for (int i = 0; i < switchButtons.Count; ++i)
            {
                // Each click handler gets its own copy of the index here. The for-loop variable is
                // shared by every lambda, so reading it directly would give the final count.
                int nextState = i;
                iGUIElementController button = switchButtons[i];
                if (!button.container.enabled)
                {
                    continue;
                }
                button.container.setWidth(buttonWidth);
                // X is i divided by (enabled count - 1); with four buttons all enabled, this gives
                // 0, 0.33, 0.67 and 1.
                button.container.setX(i / farOffset);
                button.clickCallback += x => AnimateTo((Settings)nextState);
            }
        }
        

        ResetOn(Current);
    }

    /// <summary>
    /// timeVal rises from 0 towards 1 as frame time is subtracted; for example, with time 0.3 and
    /// 0.1 s elapsed it is 1 - 0.2/0.3 = 0.33. The last frame can stop short of 1, so ResetOn then
    /// snaps everything into place. A container at -dir*W with the screen at dir*W looks the same
    /// as both at 0.
    /// </summary>
    IEnumerator Animate(float time, float containerToX, float selectionBorderToX)
    {
        animationIsRunning = true;
        float timeLeft = time;
        float containerFromX = container.positionAndSize.x;
        float selectionBorderfromX = selectionBorder.positionAndSize.x;
        while (timeLeft > 0.0f)
        {
            float timeVal = 1.0f - timeLeft/time;
            container.setX( Mathf.Lerp(containerFromX, containerToX, timeVal) );

            selectionBorder.setX( Mathf.Lerp(selectionBorderfromX, selectionBorderToX, timeVal));

            yield return null;

            timeLeft -= Time.deltaTime;
        }
        ResetOn(Current);

        animationIsRunning = false;
    }

    /// <summary>
    /// Enables only the screen for gui, puts the container and every screen back at x 0, and moves
    /// the border under gui's button.
    /// </summary>
    private void ResetOn(Settings gui)
    {
        container.setX(0.0f);

        for (int i = 0; i < settingScreens.Count; ++i)
        {
            settingScreens[i].setX(0.0f);
            settingScreens[i].enabled = (i == (int)gui);
        }

        selectionBorder.setX( GetBorderX(gui) );
    }

    private float GetBorderX(Settings gui)
    {
        return switchButtons[(int)gui].container.positionAndSize.x;
    }

    public void AnimateTo(Settings gui)
    {
        if(animationIsRunning) {
            return;
        }
        if(gui == Current) {
            return;
        }

        int toInt = (int)gui;
        // Moving to a lower index places the new screen one screen-width to the left and slides
        // the container right; a higher index does the opposite. For example, GRAPHICS to IGLOO
        // puts the new screen at Screen.width and slides the container to -Screen.width, so the
        // new screen ends at 0.
        int toDirection = toInt <= icurrent ? -1 : 1;

        settingScreens[toInt].setX(toDirection * Screen.width);
        settingScreens[toInt].enabled = true;

        float time = 0.3f;

        // Current is set before the coroutine starts, so that ResetOn at its end enables the new
        // tab. This also saves the new index.
        Current = gui;
        StartCoroutine(Animate(time, -toDirection * Screen.width, GetBorderX(gui)));
        return;
    }
}
