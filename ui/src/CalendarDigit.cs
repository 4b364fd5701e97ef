/*
 * Shows one calendar day cell. It sets the label text, the draw order and the selected or today
 * look, and it forwards clicks from its button to subscribers of clickCallback.
 */
using System;
using iGUI;
using UnityEngine;
using ui.common;

public class CalendarDigit : MonoBehaviour
{
	private Color normalDigitColor = ColorsDef.FromInt(77, 77, 77);
	public event Action clickCallback;


	[SerializeField] private Element btn;
	[SerializeField] private iGUIPanel rectFill;
	[SerializeField] private iGUIPanel rectStroke;
	[SerializeField] private iGUILabel labelElem;
	public bool isWeekend;
	
	private void Awake()
	{
		// Hooking the button in Awake makes every click raise clickCallback.
		btn.clickCallback += HandleClickCallback;
	}

	/// <summary>
	/// Only the button is toggled; the label and rectangles are left alone.
	/// </summary>
	public bool Visible { set { btn.enabled = value; } }

	public void SetTitle(string text)
	{
		labelElem.label.text = text;
	}

	public void SetNum(int i)
	{
		labelElem.label.text = i.ToString();
    }

	public void SetOrder(int i)
	{
		btn.order = i;
	}

    public void SetViewState(bool today, bool selected)
	{
        if (selected)
        {
            labelElem.labelColor = Color.white;
            labelElem.style.font = FontsDef.RobotoMedium;
        }
        else
        {
            // Unselected weekend digits use grey (77, 77, 77); other days use black.
            labelElem.labelColor = isWeekend ? normalDigitColor : Color.black;
            labelElem.style.font = FontsDef.RobotoLight;
        }

        // The filled rectangle marks the selection and the stroke marks today, so both can show at
        // once.
        rectFill.enabled = selected;
		rectStroke.enabled = today;
    }


    private void HandleClickCallback()
    {
        if (clickCallback != null)
            clickCallback();
    }
}
