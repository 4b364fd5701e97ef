/*
 * Wraps a toggle controller and a width-limited label into one row, relaying the controller's
 * click and state-change callbacks as its own events.
 */
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class ToggleStrokeButton : MonoBehaviour
{
	[NonSerialized]
	public iGUIElement container;
	[SerializeField]
	iGUIToggleButtonController toggle;
	[SerializeField]
	WidthByLabel label;

	public event Action onClick;
	public event Action<bool> stateChanged;

	void Awake()
	{
		container = GetComponent<iGUIElement>();
		toggle.clickCallback2 += OnClick;
		toggle.stateChanged += HandleStateChanged;
	}

	void HandleStateChanged(bool state)
	{
		if(stateChanged != null)
		{
			stateChanged(state);
		}
	}

	void OnClick(iGUIToggleButtonController btn)
	{
		if(onClick != null)
		{
			onClick();
		}
	}

	public bool IsOn()
	{
		return toggle.On;
	}

	public void SetText(string text, int maxWidth = 0)
	{
		// The tooltip holds the full text because the label may be shortened to maxWidth; Text()
		// reads the full text back, and ToggleFiltersController matches rows by it.
		label.Refresh(text, maxWidth);
		toggle.area.label.tooltip = text;
	}

	public void Toggle(bool selected)
	{
		toggle.SetState(selected);
	}

	public void Toggle()
	{
		toggle.Toggle();
	}

	public string Text()
	{
		return label.GetFullText();
	}
}

public class ToggleStrokeButtonComparer : IComparer<ToggleStrokeButton>
{
	/// <summary>
	/// Orders buttons by their full label text using culture-sensitive string comparison.
	/// </summary>
	public int Compare(ToggleStrokeButton x, ToggleStrokeButton y)
	{
		return x.Text().CompareTo(y.Text());
	}
}
