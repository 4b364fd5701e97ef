/*
 * Profile text field that switches between an editable look and a read-only one. Toggle sets the
 * container background, the text colour and default colour, the passive and read-only flags, shows
 * the stroke only while disabled and shows the optional clear element only while enabled. Value
 * and SetText pass straight through to the inner text control.
 */
using System;
using UnityEngine;
using iGUI;
using ui.text;

[Serializable]
public class ProfileTextField : MonoBehaviour
{
	[SerializeField] public iGUIPanel container;
	[SerializeField] public TextControl text;
	[SerializeField] public ui.common.Element stroke;
	[SerializeField] public ui.common.Element clear;
	[SerializeField] public Color disabledBackgroundColor;
	[SerializeField] public Color enabledBackgroundColor;

	public void Toggle(bool enabled)
	{
		container.backgroundColor = enabled ? enabledBackgroundColor : disabledBackgroundColor;
		text.labelColor = enabled ? Color.black : ColorsDef.gb_def;
		text.SetDefaultColor(text.labelColor);
		text.Passive = !enabled;
		text.readOnly = !enabled;
		stroke.enabled = !enabled;
		// The clear element is optional; the other serialized references must be assigned or
		// Toggle fails.
		if (clear != null)
			clear.enabled = enabled;
	}

	public string Value
	{
		get { return text.Value; }
	}

	public void SetText(string s)
	{
		text.Value = s;
	}

	public bool IsReadOnly()
	{
		return text.readOnly;
	}
}
