/*
 * A collapsible header that owns a list of rows and hides or shows them. The group starts
 * expanded. Each toggle flips the button, the flag and the rows' visibility, then raises Expanded
 * so the table can re-measure. AddDescription makes the group the row's parent, resets its Y to 0
 * and replaces the row's Expanded handler with an empty one.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using iGUI;

using ui.common;
using ui.screens;
using ui.text;

public class DescriptionGroup : MonoBehaviour
{
	[SerializeField]
	ToggleButton expandButton;
	[SerializeField]
	iGUIContainer descriptionsHolder;

	List<DecriptionRow> descriptions;
	iGUIContainer holder;

	public System.Action Expanded = () => { };
	bool expanded = true;

	void Awake()
	{
		descriptions = new List<DecriptionRow>();

		expandButton.clickCallback += OnExpandClick;

		holder = GetComponent<iGUIContainer>();
	}

	public void SetOrder(int order)
	{
		holder.order = order;
	}

	public void SetName(string categoryName)
	{
		expandButton.Title = categoryName;
	}

	public void AddDescription(DecriptionRow description)
	{
		descriptions.Add(description);

		iGUIElement itemPosition = description.GetComponent<iGUIElement>();
		itemPosition.positionAndSize.y = 0;

		description.descriptionGroupParent = this;

		description.Expanded = () => { };
	}

	public void Expand(bool state)
	{
		// The group toggles only when the requested state differs, so asking for the current state
		// never flips the button.
		if (state == expanded)
		{
			return;
		}

		OnExpandClick();
	}

	void OnExpandClick()
	{
		expandButton.Toggle();

		expanded = !expanded;

		if (expanded)
		{
			ShowItems();
		}
		else
		{
			HideItems();
		}

		Expanded();
	}

	void HideItems()
	{
		foreach (DecriptionRow description in descriptions)
		{
			description.Hide(true);
		}
	}

	void ShowItems()
	{
		// Null entries are skipped when showing.
		foreach (DecriptionRow description in descriptions.Where(description => description != null))
		{
			description.Hide(false);
		}
	}

	public void RestoreVisibility()
	{
		holder.enabled = true;
	}
}
