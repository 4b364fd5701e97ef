/*
 * Adapts a uGUI InputField to FilterView in the same way as SimpleFilterViewImpl. Awake adds a
 * listener to onValueChanged that raises OnFilterValueChanged, and Value reads text with null read
 * as empty.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The search field of a uGUI list: raises OnFilterValueChanged whenever its text changes.
/// </summary>
public class SimpleFilterViewImpl5 : MonoBehaviour, FilterView
{
	[SerializeField]
	private InputField inputField;

	public event Action OnFilterValueChanged;

	/// <summary>
	/// When no field is assigned, falls back to an InputField on the same GameObject and caches it.
	/// A null result is checked by every member here.
	/// </summary>
	public InputField TextField
	{
		get
		{
			if (inputField == null)
				inputField = GetComponent<InputField>();
			return inputField;
		}
	}

	public string Value
	{
		get { return TextField == null || TextField.text == null ? string.Empty : TextField.text; }
	}

	protected virtual void Awake()
	{
		// Subscribing in Awake rather than Start means the listener exists before other
		// components' Start runs.
		if (TextField != null)
			TextField.onValueChanged.AddListener(text => FireOnFilterValueChanged());
	}

	public bool IsNullOrEmpty()
	{
		return string.IsNullOrEmpty(Value);
	}

	public void Clear()
	{
		if (TextField != null)
			TextField.text = string.Empty;
	}

	protected void FireOnFilterValueChanged()
	{
		if (OnFilterValueChanged != null)
			OnFilterValueChanged();
	}
}
