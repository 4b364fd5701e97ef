/*
 * Header bar for a marker filter panel that turns clicks on its edit, clear and two done buttons
 * into the onEdit, onClear and onDone events. ToggleView swaps the edit container for the
 * clear-and-done container. SetSelectedCount shows the selection count only while it is positive.
 * Awake wires the button callbacks, so it must run before any click can reach the events.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;
using vim;

[RequireComponent(typeof(iGUIElement))]
public class MarkerFilterHeader : MonoBehaviour {
	
	[NonSerialized]
	public iGUIElement container;

	[SerializeField]
	private iGUIElementController editButton;

	[SerializeField]
	private Element clearButton;

	[SerializeField]
	private Element doneButton;

	[SerializeField]
	private Element doneButton2;

	[SerializeField]
	private Element countElement;

	[SerializeField]
	private iGUIElement caption;

	[SerializeField]
	private iGUIElement clearAndDoneContainer;

	[SerializeField]
	private iGUIElement editContainer;

	#region events

	public event Action onEdit;
	
	public event Action onClear;

	public event Action onDone;

	#endregion

	void Awake()
	{
		container = GetComponent<iGUIElement>();

		editButton.clickCallback2 += OnEditClick;

		// The clear button is optional, but the edit button and both done buttons are used without
		// a check and must be assigned.
		if (clearButton != null)
			clearButton.clickCallback += OnClearClick;

		doneButton.clickCallback += OnDoneClick;

		// Both done buttons feed the same handler, so either one raises onDone.
		doneButton2.clickCallback += OnDoneClick;
	}

	public void SetCaption(string text)
	{
		if (caption != null)
		{
			caption.label.text = text;
		}
	}

	public void ToggleView(bool showClearDoneButtons)
	{
		clearAndDoneContainer.setEnabled(showClearDoneButtons);
		editContainer.setEnabled(!showClearDoneButtons);
	}

	public void SetSelectedCount(int count)
	{
		if (countElement != null)
		{
			countElement.label.text = count.ToString();
			// A count of 0 hides the element; a count of 3 shows it with the text "3".
			countElement.setEnabled(count > 0);
		}
	}

	void OnEditClick()
	{
		if (onEdit != null)
			onEdit();
	}

	void OnClearClick()
	{
		if (onClear != null)
			onClear();
	}

	void OnDoneClick()
	{
		if (onDone != null)
			onDone();
	}
}
