/*
 * Fills a chat text block from either a plain text comment or a diff comment, then sizes the label
 * to the text and tells the chat its height may have changed.
 */
using System.Collections.Generic;
using iGUI;
using UnityEngine;

/// <summary>
/// A text block of an issue's chat: a message, or the changes made to the issue (a diff comment:
/// each changed field with its new value).
/// </summary>
public sealed class MarkerChatTextElement : MarkerChatElementBase
{
	[SerializeField] private iGUILabel textLabel;

	public override GUIMarkerChat.eChatElement eType
	{
		get { return GUIMarkerChat.eChatElement.TEXT; }
	}

	public void Refresh(vim.Marker.TextComment comment)
	{
		RefreshCommonData(comment);
		// A null comment clears the text; RefreshCommonData returns early on null, so the reporter
		// and time stay as they were.
		SetText(comment == null ? string.Empty : comment.Text);
	}

	public void Refresh(vim.Marker.DiffComment comment)
	{
		RefreshCommonData(comment);
		SetText(comment == null ? string.Empty : Describe(comment));
	}

	private static string Describe(vim.Marker.DiffComment comment)
	{
		var lines = new List<string>();
		var now = comment.New;
		// Fields are listed in enum order, one per line. Only Title and Status carry a value; any
		// other set flag, or any flag when New is null, shows just its name.
		foreach (vim.Marker.Field field in System.Enum.GetValues(typeof(vim.Marker.Field)))
		{
			if (field == vim.Marker.Field.None || (comment.Fields & field) == 0)
				continue;
			string value = null;
			if (now != null)
			{
				switch (field)
				{
					case vim.Marker.Field.Title: value = now.Title; break;
					case vim.Marker.Field.Status: value = now.Status.ToString(); break;
				}
			}
			lines.Add(value == null ? field.ToString() : string.Format("{0}: {1}", field, value));
		}
		return string.Join("\n", lines.ToArray());
	}

	private void SetText(string text)
	{
		if (textLabel != null)
		{
			textLabel.label.text = text;
			// The label height follows the wrapped text at its current width, so the block can
			// grow or shrink before RefreshHeight.
			var height = iGUIHelper.CalculateHeight(textLabel.label, textLabel.style, textLabel.rect.width);
			textLabel.setHeight(height);
		}
		RefreshHeight();
	}
}
