using System;
using System.Collections.Generic;
using iGUI;
using ui.common;
using UnityEngine;

/// <summary>
/// Base of the blocks of an issue's chat (a text, a markup, attachments): the comments it shows,
/// its reporter and time, the day header shown above it when the day changes, its background and
/// its click. Subclasses lay out their content and call RefreshHeight.
/// </summary>
public abstract class MarkerChatElementBase : MonoBehaviour, iChatElement
{
	[SerializeField] protected iGUIElement container;
	[SerializeField] private iGUIElement background;
	[SerializeField] private iGUIElement dateHeader;
	[SerializeField] private iGUILabel dateLabel;
	[SerializeField] private iGUILabel reporterLabel;
	[SerializeField] private iGUILabel timeLabel;
	[SerializeField] private Area clickArea;

	protected readonly List<vim.Marker.Comment> comments = new List<vim.Marker.Comment>();

	public event Action heightChanged;
	public event Action OnClick;

	public iGUIElement mContainer { get { return container; } }

	public GameObject gObject { get { return gameObject; } }

	public DateTime Date { get; private set; }

	public abstract GUIMarkerChat.eChatElement eType { get; }

	public Color GetBackground
	{
		get { return background != null ? background.backgroundColor : Color.white; }
	}

	protected virtual void Awake()
	{
		if (clickArea != null)
			clickArea.clickCallback += FireOnClick;
	}

	public virtual void SetBackground(Color color)
	{
		if (background != null)
			background.setBackgroundColor(color);
	}

	/// <summary>
	/// Takes the comment into this block and shows its reporter and time.
	/// </summary>
	public void RefreshCommonData(vim.Marker.Comment comment)
	{
		if (comment == null)
			return;
		int index = comments.FindIndex(c => c.GUID == comment.GUID);
		if (index >= 0)
			comments[index] = comment;
		else
			comments.Add(comment);
		Date = comment.Created;
		if (reporterLabel != null)
		{
			var user = services.AccountController.Instance.FindUser(comment.Reporter);
			reporterLabel.label.text = user != null ? aux.TypeHelper.FullNameOrEmail(user) : comment.Reporter;
		}
		if (timeLabel != null)
			timeLabel.label.text = comment.Created.ToLocalTime().ToShortTimeString();
	}

	public List<vim.Marker.Comment> GetComments()
	{
		return comments;
	}

	public bool IsDateVisible()
	{
		return dateHeader != null && dateHeader.enabled;
	}

	public void ShowDate(DateTime date)
	{
		if (dateLabel != null)
			dateLabel.label.text = date.ToLocalTime().ToLongDateString();
		SetDateVisible(true);
	}

	public void HideDate()
	{
		SetDateVisible(false);
	}

	private void SetDateVisible(bool visible)
	{
		if (dateHeader == null || dateHeader.enabled == visible)
			return;
		dateHeader.setEnabled(visible);
		RefreshHeight();
	}

	/// <summary>
	/// Lays out the block again and tells the chat that its height may have changed.
	/// </summary>
	protected void RefreshHeight()
	{
		if (container != null)
			container.refreshRect();
		if (heightChanged != null)
			heightChanged();
	}

	protected void FireOnClick()
	{
		if (OnClick != null)
			OnClick();
	}
}
