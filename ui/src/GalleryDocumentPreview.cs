using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Document = ralveto.Project.Document;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// The sheet panel of the sheets gallery's right column: the sheet's preview, full name and tags
/// (editable when the user may change sheets; an edit is saved to the sheet), with buttons for
/// the sheet's revisions and for opening it (double click on the preview).
/// </summary>
public sealed class GalleryDocumentPreview : MonoBehaviour
{
	[SerializeField] private UIDocumentPreview preview;
	[SerializeField] private DoubleClickButton previewButton;
	[SerializeField] private Text nameText;
	[SerializeField] private Text descriptionText;
	[SerializeField] private InputField tagsField;
	[SerializeField] private Button revisionsButton;

	private Sheet document;

	public event Action<Document> OnShowRevisions;
	public event Action<Document> OnPreviewDoubleClick;

	private void Awake()
	{
		if (revisionsButton != null)
			revisionsButton.onClick.AddListener(() => { if (document != null && OnShowRevisions != null) OnShowRevisions(document); });
		if (previewButton != null)
			previewButton.onDoubleClick.AddListener(() => { if (document != null && OnPreviewDoubleClick != null) OnPreviewDoubleClick(document); });
		if (tagsField != null)
			tagsField.onEndEdit.AddListener(SaveTags);
	}

	public void Refresh(Sheet sheet)
	{
		document = sheet;
		if (nameText != null)
			nameText.text = sheet == null ? string.Empty : aux.ProjectHelper.Name(sheet);
		if (descriptionText != null)
			descriptionText.text = sheet == null ? string.Empty : aux.DocumentHelper.GetDescription(sheet);
		if (tagsField != null)
			tagsField.text = sheet == null || sheet.tags == null ? string.Empty : string.Join(", ", sheet.tags.ToArray());
		if (preview != null)
		{
			if (sheet == null)
				preview.Clear();
			else
				preview.Refresh(sheet);
		}
	}

	public void ToggleTagsEditable(bool editable)
	{
		if (tagsField != null)
			tagsField.interactable = editable;
	}

	public void ClearPreview()
	{
		if (preview != null)
			preview.Clear();
	}

	private void SaveTags(string text)
	{
		if (document == null)
			return;
		var tags = text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToList();
		var old = document.tags ?? new List<string>();
		if (old.SequenceEqual(tags))
			return;
		document.tags = tags;
		if (document.IsChanged())
			document.SaveChanges();
	}
}
