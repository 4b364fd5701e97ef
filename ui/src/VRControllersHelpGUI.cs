/*
 * Shows a help panel with three alternative controller layouts (Xbox, Vive, keyboard), only one of
 * them visible at a time. Awake wires the tab buttons, the "show on startup" toggle and the close
 * button. ShowForHTCVive and ShowForOculus pick the starting layout, set which tabs can be used,
 * and then make the panel visible. Close hides the panel and raises OnClosed. The startup choice
 * is kept in PlayerPrefs.
 */
using UnityEngine;
using System;
using ui.common;
using iGUI;

public class VRControllersHelpGUI : MonoBehaviour
{
    private enum Mode
    {
        XBOX = 1,
        VIVE = 2,
        KEYBOARD = 3
    }

	[SerializeField]
	iGUIContainer container;

	[SerializeField]
	Area area;

    [Space(10f)]
	[SerializeField]
	iGUIContainer containerXbox;

	[SerializeField]
	iGUIContainer containerVive;

	[SerializeField]
	iGUIContainer containerKeyboard;

    [Space(10f)]
	[SerializeField]
	ToggleButton2 xboxBtn;

	[SerializeField]
	ToggleButton2 viveBtn;

    [SerializeField]
    ToggleButton2 keyboardBtn;

    [Space(10f)]
    [SerializeField]
    ToggleButton showOnStartupToggle;

    [Space(10f)]
	[SerializeField]
    Element closeBtn;

    /// <summary>
    /// PlayerPrefs key for the startup choice, where 1 means show; reads default to 1, so the panel
    /// counts as enabled until the user turns it off.
    /// </summary>
    private const string showOnstartupSaveString="ShowControllersOnstartup2";
    public event Action OnClosed;

    /// <summary>
    /// The setter does nothing when the value is unchanged, so OnClosed fires only on a real change
    /// from shown to hidden, not on every Close call.
    /// </summary>
    public bool Visible
    {
        get
        {
            return container.enabled;
        }

        private set
        {
            if (Visible != value)
            {
                container.setEnabled(value);

                if (!value)
                {
                    if (OnClosed != null)
                        OnClosed();
                }
            }
        }
    }

    public bool showOnSceneLoad
    {
        get { return PlayerPrefs.GetInt(showOnstartupSaveString, 1) == 1; }
    }
    
	private void Awake ()
	{
		xboxBtn.clickCallback += XboxBtn_clickCallback;
		viveBtn.clickCallback += ViveBtn_clickCallback;
        keyboardBtn.clickCallback += KeyboardBtn_clickCallback;

        // Sets the toggle from the saved value so it matches the stored choice before the first
        // click.
        showOnStartupToggle.CurrentState=PlayerPrefs.GetInt(showOnstartupSaveString, 1);
        showOnStartupToggle.clickCallback+= ShowOnStartupToggle_clickCallback;
		closeBtn.clickCallback += Close;
		area.clickCallback += () => {};
	}

    void ShowOnStartupToggle_clickCallback()
    {
        // The toggle flips first and its new state is then saved, so the stored value always
        // reflects the state after the click.
        showOnStartupToggle.Toggle();
        PlayerPrefs.SetInt(showOnstartupSaveString, showOnStartupToggle.CurrentState);
    }

	private void ViveBtn_clickCallback ()
	{
		ToggleView(Mode.VIVE);
	}

    private void XboxBtn_clickCallback()
	{
		ToggleView(Mode.XBOX);
	}

    private void KeyboardBtn_clickCallback()
    {
        ToggleView(Mode.KEYBOARD);
    }

    public void Close()
	{
		Visible = false;
	}

    public void ShowForHTCVive()
	{
		ToggleView(Mode.VIVE);

		viveBtn.SetEnabled(true);
		xboxBtn.SetEnabled(true);		
		keyboardBtn.SetEnabled(true);		
		
        Visible = true;
	}

    /// <summary>
    /// Opens on the Xbox layout when the Xbox 360 profile is active, otherwise on the keyboard
    /// layout; the Vive tab is disabled, so only those two can be chosen.
    /// </summary>
    public void ShowForOculus()
    {
        if (GamepadRightAnalog.xbox360ProfileIsActive)
        {
            ToggleView(Mode.XBOX);
        }
        else
        {
            ToggleView(Mode.KEYBOARD);
        }

        viveBtn.SetEnabled(false);
		xboxBtn.SetEnabled(true);
        keyboardBtn.SetEnabled(true);
        
        Visible = true;
	}

	/// <summary>
	/// Each button state and container is set from a comparison with mode, so exactly one tab is
	/// marked and exactly one layout is enabled after every call.
	/// </summary>
	private void ToggleView(Mode mode)
	{
		xboxBtn.SetState(mode == Mode.XBOX);
		viveBtn.SetState(mode == Mode.VIVE);
        keyboardBtn.SetState(mode == Mode.KEYBOARD);

        containerXbox.setEnabled(mode == Mode.XBOX);
		containerVive.setEnabled(mode == Mode.VIVE);
        containerKeyboard.setEnabled(mode == Mode.KEYBOARD);
    }
}
