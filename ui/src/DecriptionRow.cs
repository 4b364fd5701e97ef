/*
 * One key/value row of a description table, with search highlighting and expand/collapse for long
 * values. Set stores lowercased copies of both texts for matching. Contains records which half
 * matched, so SelectItem and HighlightItem colour only the matching halves. Visibility, order and
 * height go through the container fetched in Awake, and Expanded is raised after a height change
 * so a parent can redo its layout.
 */
using UnityEngine;
using System;
using iGUI;
using ui.common;
using ui.text;
using aux;

public class DecriptionRow : MonoBehaviour, SearchableItem
{
	[SerializeField]
	TextControl key;
	[SerializeField]
	TextControl value;
	[SerializeField]
	iGUIPanel valueBackground;

	public Color defaultColor;
	public Color highlightColor;
	public Color selectionColor;

	public float height;
	public ToggleButton expandButton;
	iGUIContainer holder;

	string keyText;
	string valueText;

	bool keyContains;
	bool valueContains;

	float fullHeight;
	float initialHeight;

	public DescriptionGroup descriptionGroupParent;

	public System.Action Expanded = () => { };

	public bool IsHided()
	{
		return !holder.enabled;
	}

	public DescriptionGroup GetGroupParent()
	{
		return descriptionGroupParent;
	}

	public bool Contains(string searchString)
	{
		if (string.IsNullOrEmpty(searchString))
		{
			keyContains = false;
			valueContains = false;

			return false;
		}

		// Matching ignores case because Set stored both texts lowercased. The two flags are kept
		// for the later colour calls.
		keyContains = keyText.Contains(searchString.ToLower());
		valueContains = valueText.Contains(searchString.ToLower());

		return (keyContains || valueContains);
	}

	public void SelectItem()
	{
		// Only the half that matched gets the selection colour; the other half gets the default
		// colour.
		key.backgroundColor = keyContains ? selectionColor : defaultColor;
		valueBackground.backgroundColor = valueContains ? selectionColor : defaultColor;
	}

	public void HighlightItem()
	{
		key.backgroundColor = keyContains ? highlightColor : defaultColor;
		valueBackground.backgroundColor = valueContains ? highlightColor : defaultColor;
	}

	public void RemoveHighlighting()
	{
		key.backgroundColor = defaultColor;
		valueBackground.backgroundColor = defaultColor;
	}

	public void RestoreVisibility()
	{
		holder.enabled = true;
	}

	public float GetYPosition()
	{
		return holder.getAbsoluteRectNonScaled().y;
	}

	public float GetOrder()
	{
		return holder.order;
	}

	public void SetOrder(int order)
	{
		holder.order = order;
	}

	public void Hide(bool state)
	{
		holder.setEnabled(!state);
	}

	void Awake()
	{
		holder = GetComponent<iGUIContainer>();

		// The laid-out height becomes the collapsed height.
		initialHeight = height = holder.getAbsoluteRectNonScaled().height;

		if (expandButton != null)
		{
			expandButton.clickCallback += OnExpand;
		}
	}

	void OnExpand()
	{
		expandButton.Toggle();

		// Toggle runs first, so this reads the new state. Set puts the button in ACTIVE while text
		// is clipped, so any other state means expanded to fullHeight.
		height = expandButton.CurrentState != ToggleButton.ACTIVE ? fullHeight : initialHeight;

		holder.setHeight(height);

		Expanded();

		value.RefreshVisibleText();
	}

	public void Set(string keyStr, string valStr)
	{
		// Texts longer than 5000 characters are replaced by empty ones.
		if (keyStr.Length > 5000)
		{
			keyStr = string.Empty;
		}

		if (valStr.Length > 5000)
		{
			valStr = string.Empty;
		}

		keyText = keyStr.ToLower();
		valueText = valStr.ToLower();

		key.Value = keyStr;
		value.Value = valStr;

		if (value.IsClipped)
		{
			if (expandButton != null)
			{
				expandButton.CurrentState = ToggleButton.ACTIVE;
				expandButton.enabled = true;
			}

			// The full height is the text's required height plus 20, e.g. 130 gives 150.
			fullHeight = value.RequiredHeight() + 20;
		}
		else
		{
			if (expandButton != null)
			{
				expandButton.CurrentState = ToggleButton.NORMAL;
				expandButton.enabled = false;
			}

			fullHeight = initialHeight;
		}
	}
}
