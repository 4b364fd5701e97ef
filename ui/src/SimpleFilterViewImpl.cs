/*
 * Adapts an iGUI TextControl to FilterView. Value reads the control's text with null read as
 * empty, and Clear empties it. Start hooks valueChangeCallback so that each text change raises
 * OnFilterValueChanged.
 */
using System;
using ui.text;
using UnityEngine;

/// <summary>
/// The search field of an iGUI list: raises OnFilterValueChanged whenever its text changes.
/// </summary>
public class SimpleFilterViewImpl : MonoBehaviour, FilterView
{
	[SerializeField]
	private TextControl textField;

	public event Action OnFilterValueChanged;

	/// <summary>
	/// When no control is assigned, falls back to a TextControl on the same GameObject and caches
	/// it. It stays null if there is none, which every member here checks.
	/// </summary>
	public TextControl TextField
	{
		get
		{
			if (textField == null)
				textField = GetComponent<TextControl>();
			return textField;
		}
	}

	public string Value
	{
		get { return TextField == null || TextField.Value == null ? string.Empty : TextField.Value; }
	}

	protected virtual void Start()
	{
		// The hook is made in Start, so text changes before then raise nothing.
		if (TextField != null)
			TextField.valueChangeCallback += field => FireOnFilterValueChanged();
	}

	public bool IsNullOrEmpty()
	{
		return string.IsNullOrEmpty(Value);
	}

	public void Clear()
	{
		if (TextField != null)
			TextField.Value = string.Empty;
	}

	protected void FireOnFilterValueChanged()
	{
		if (OnFilterValueChanged != null)
			OnFilterValueChanged();
	}
}
