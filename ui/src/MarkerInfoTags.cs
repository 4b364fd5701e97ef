/*
 * Tags row of the marker info panel. Refersh joins the tags into one label and grows the container
 * to fit the wrapped text. ToggleSingleView labels the edit button "Edit" or "Add", and the edit
 * button raises onEdit.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;
using System.Collections.Generic;
using System.Linq;

[RequireComponent(typeof(iGUIElement))]
public class MarkerInfoTags : MonoBehaviour {

	[NonSerialized]
	public iGUIElement container;

	[SerializeField]
	private iGUILabel text;

	[SerializeField]
	private Element editButton;

	[SerializeField]
	private ui.common.StyleController editLabel;

	#region events

	public event Action onEdit;

	#endregion

	void Awake()
	{
		container = GetComponent<iGUIElement>();

		editButton.clickCallback += OnEditClicked;
	}

	void OnEditClicked()
	{
		if (onEdit != null)
			onEdit();
	}

	#region methods
	
	public void Refersh(List<string> tags)
	{
		// A null list is treated as empty, which leaves the label blank.
		if (tags == null)
			tags = new List<string>();

		string value = string.Empty;
		if (tags.Any())
		{
			// Every tag but the last gets a trailing ", "; for example, ["a","b","c"] becomes "a,
			// b, c".
			for(int i = 0; i < tags.Count - 1; i++)
			{
				value += (tags[i] + ", ");
			}

			value += tags.Last();
		}
		
		text.label.text = value;

		RefreshHeight();
	}

	public void ToggleSingleView(bool single)
	{
		editLabel.SetText(single ? "Edit" : "Add");
		editLabel.RefreshStyle();
	}

	private void RefreshHeight()
	{
		var content = new GUIContent(text.label.text);
		var h = text.style.CalcHeight(content, text.getAbsoluteRect().width);

		// The height is 51 above the text, the measured text height, and 9 below; a text 32 high
		// gives 92.
		container.setHeight(51 + h + 9);

		container.container.refreshRect();
	}

		#endregion

	public bool Passive
	{
		get
		{
			return editButton != null && editButton.Active;
		}
		set
		{
			if (editButton != null)
				editButton.Passive = value;
		}
	}
}
