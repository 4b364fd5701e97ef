/*
 * Drives a side panel that switches between a document preview, a selection count, search results
 * and a folder summary. Each public Show method first calls ShowPanel to activate the matching
 * sub-panel and then fills its labels, formatting counts through the aux.UserText templates. The
 * preview's revision and double-click events are re-raised through this panel's own events, so
 * listeners only need this component. Visible toggles the whole container without changing which
 * sub-panel is active.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project;

public class DocumentsRightPanel : MonoBehaviour
{
	/// <summary>
	/// Which detail view the side panel shows; NONE hides all of them.
	/// </summary>
	public enum ePanel
	{
		NONE = 0,
		DOCUMENT = 1,
		FOLDER = 2,
		FOUND = 3,
		SELECT = 4
	}

	[SerializeField] private GameObject container;
	[SerializeField] private GalleryDocumentPreview documentPanel;

	[SerializeField] private GameObject selectedPanel;
	[SerializeField] private Text selectedLabel;

	[SerializeField] private GameObject findPanel;
	[SerializeField] private Text foundDocumentsLabel;
	[SerializeField] private Text findFoldersLabel;

	[SerializeField] private GameObject folderPanel;
	[SerializeField] private Text folderName;
	[SerializeField] private Text sheetsCount;

	/// <summary>
	/// Empty delegates let the events be raised with no subscribers.
	/// </summary>
	public event Action<Document> OnShowRevisions = delegate { };
	public event Action<Document> OnPreviewDoubleClick = delegate { };

	private void Awake()
	{
		// The lambdas read this panel's events at raise time, so handlers subscribed here after
		// Awake still receive the preview's events.
		documentPanel.OnShowRevisions += (d) => { OnShowRevisions(d); };
		documentPanel.OnPreviewDoubleClick += (d) => { OnPreviewDoubleClick(d); };
	}

	public bool Visible
	{
		get
		{
			return container.activeSelf;
		}
		set
		{
			container.SetActive(value);
		}
	}

	/// <summary>
	/// Passes the flag only to the preview's tag editing.
	/// </summary>
	public void ToggleEditable(bool isEditOperationsEnabled)
	{
		this.documentPanel.ToggleTagsEditable(isEditOperationsEnabled);
	}


	public void ShowDocument(Sheet document)
	{
		this.ShowPanel(ePanel.DOCUMENT);
		// The preview is activated before Refresh, so it is already active when it receives the
		// sheet.
		this.documentPanel.Refresh(document);
	}

	public void ShowSelected(int docs)
	{
		this.ShowPanel(ePanel.SELECT);
		this.selectedLabel.text = string.Format(aux.UserText.XDocuments, docs);
	}

	public void ShowFound(int docs, int folders)
	{
		this.ShowPanel(ePanel.FOUND);
		this.foundDocumentsLabel.text = string.Format(aux.UserText.XDocuments, docs);
		this.findFoldersLabel.text = string.Format(aux.UserText.XFolders, folders);
	}

	public void ShowFolder(DocumentFolder folder)
	{
		this.ShowPanel(ePanel.FOLDER);
		folderName.text = folder.name;
		// The count comes from CountSheets on the folder; a folder with 3 sheets shows the
		// XDocuments text filled with 3.
		sheetsCount.text = string.Format(aux.UserText.XDocuments, folder.CountSheets());
	}

	public void ShowEmpty()
	{
		this.ShowPanel(ePanel.NONE);
	}

	/// <summary>
	/// Exactly one sub-panel is active at a time; the document preview is cleared whenever it is
	/// hidden.
	/// </summary>
	private void ShowPanel(ePanel panel)
	{
		this.documentPanel.gameObject.SetActive(panel == ePanel.DOCUMENT);
		this.selectedPanel.gameObject.SetActive(panel == ePanel.SELECT);
		this.findPanel.gameObject.SetActive(panel == ePanel.FOUND);
		this.folderPanel.gameObject.SetActive(panel == ePanel.FOLDER);

		// This is checked after the SetActive calls, so every mode other than DOCUMENT clears the
		// preview, including NONE.
		if (!this.documentPanel.gameObject.activeSelf)
		{
			this.documentPanel.ClearPreview();
		}
	}
}
