using System.Collections.Generic;
using iGUI;
using UnityEngine;

/// <summary>
/// An attachments block of an issue's chat: the pictures and PDF files one person sent at once,
/// one under the other; a click on one is a click on the block.
/// </summary>
public sealed class MarkerAttachmentsElement : MarkerChatElementBase
{
	[SerializeField] private MarkerAttachImage imagePrefab;
	[SerializeField] private MarkerAttachPDF pdfPrefab;
	[SerializeField] private iGUIElement itemsHolder;
	[SerializeField] private float spacing = 4f;

	private readonly List<iMarkerAttachmentElement> elements = new List<iMarkerAttachmentElement>();

	public override GUIMarkerChat.eChatElement eType
	{
		get { return GUIMarkerChat.eChatElement.ATTACHES; }
	}

	public void AddImageElement(vim.Marker marker, vim.Marker.AttachmentComment attach)
	{
		var instance = Instantiate(imagePrefab.gameObject) as GameObject;
		var element = instance.GetComponent<MarkerAttachImage>();
		element.Init(marker, attach, FireOnClick);
		Add(element, attach);
	}

	public void AddPDFElement(vim.Marker.AttachmentComment attach)
	{
		var instance = Instantiate(pdfPrefab.gameObject) as GameObject;
		var element = instance.GetComponent<MarkerAttachPDF>();
		element.Init(attach);
		Add(element, attach);
	}

	/// <summary>
	/// The element that shows the attachment, or null.
	/// </summary>
	public iMarkerAttachmentElement GetElem(vim.Marker.AttachmentComment attach)
	{
		return attach == null ? null : elements.Find(e => e.commentData != null && e.commentData.GUID == attach.GUID);
	}

	public override void SetBackground(Color color)
	{
		base.SetBackground(color);
		foreach (var element in elements)
			element.SetBackground(color);
	}

	private void Add(iMarkerAttachmentElement element, vim.Marker.AttachmentComment attach)
	{
		RefreshCommonData(attach);
		var holder = itemsHolder != null ? itemsHolder : container;
		element.gObject.transform.parent = holder.transform;
		float y = 0;
		foreach (var e in elements)
			y += e.mContainer.rect.height + spacing;
		element.mContainer.setY(y);
		elements.Add(element);
		element.RefreshStatus();
		holder.setHeight(y + element.mContainer.rect.height);
		RefreshHeight();
	}
}
