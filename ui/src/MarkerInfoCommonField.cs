/*
 * Single labeled field of the marker info panel that shows either a text value or a "multiple"
 * label. An optional button raises onClick. RefreshStyle colors the background, caption, text and
 * borders by an eStyle, and Passive is forwarded to the button when one exists.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;
using vim;
using aux;
using Color = UnityEngine.Color;

public class MarkerInfoCommonField : MonoBehaviour {

	public iGUIElement container;

	[SerializeField]
	private iGUILabel caption;

	[SerializeField]
	private iGUILabel textLabel;

	[SerializeField]
	private iGUILabel multiple;

	[SerializeField]
	private ui.common.Element button;

	[SerializeField]
	private iGUIElement borders;

	#region events

	public event Action onClick;

	#endregion

	void Awake()
	{
		container = GetComponent<iGUIElement>();

		if (button != null)
			button.clickCallback += OnClick;
	}

	void OnClick()
	{
		if (onClick != null)
			onClick();
	}

	public void ChangeText(string text)
	{
		// Showing text hides the multiple label, and ShowMultiple does the reverse, so these
		// methods never leave both visible.
		multiple.setEnabled(false);
		textLabel.setEnabled(true);

		if (textLabel != null)
		{
			textLabel.label.text = text;
		}
	}

	public void ShowMultiple()
	{
		multiple.setEnabled(true);
		textLabel.setEnabled(false);
	}

    public void RefreshStyle(eStyle style)
    {
        // Normal matches no case and stays white; Red and Blue get their light info tints.
        var color = Color.white;

        switch (style)
        {
            case eStyle.Blue:
                {
                    color = ColorsDef.lightBlueInfo;
                }
                break;
            case eStyle.Red:
                {
                    color = ColorsDef.lightRedInfo;
                }
                break;
        }

        container.setBackgroundColor(color);

        if (caption != null)
            caption.labelColor = (style == eStyle.Red ? Color.black : ColorsDef.FromInt(94, 94, 94));

        if (borders != null)
            borders.setEnabled(style == eStyle.Red);

        // Red gives red text, a black caption and visible borders. Every other style gives black
        // text, a grey caption and no borders.
        textLabel.labelColor = (style == eStyle.Red ? ColorsDef.redDeadlineText : Color.black);
    }

	public bool Passive
	{
		get
		{
			return button != null && button.Active;
		}
		set
		{
			if (button != null)
				button.Passive = value;
		}
	}

    public enum eStyle
    {
        Normal,
        Red,
        Blue,
        /// <summary>
        /// DeadLine and Change share the values of Red and Blue, so either name selects the same
        /// case.
        /// </summary>
        DeadLine = Red,   // a passed deadline
        Change = Blue,    // a field selected for change
    }

}
