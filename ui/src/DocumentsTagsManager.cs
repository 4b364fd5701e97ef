/*
 * Tracks the distinct tags used across the sheets returned by SheetsHelper.GetSheets. Awake
 * computes the set once and then subscribes to the project manager's add, remove and change events
 * and to project switches. Each handler recomputes the set and then raises OnTagsChanged.
 * GetAllTags returns the live set, which is replaced rather than edited, so a caller holding an
 * earlier reference keeps the old contents.
 */
using System;
using System.Collections.Generic;
using aux;
using static ralveto.Project;
using Project = ralveto.Project;

/// <summary>
/// Keeps the set of distinct tags over all sheets and rebuilds it fully on any project or document
/// change.
/// </summary>
public class DocumentsTagsManager : UnityEngine.MonoBehaviour
{
	private HashSet<string> tags;
	public event Action OnTagsChanged = delegate() { };

	private void Awake()
	{
		// Computed before subscribing, so GetAllTags has a set even if no event ever fires.
		this.tags = this.ComputeTags();

		Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += HandleAddedSheets;
		Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
		Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;
		LoadedProject.OnProjectWasChanged += this.Instance_LoadedProjectChanged;
	}

	#region Events

	private void HandleChangedDocuments(List<DocumentChange> docChanges)
	{
		this.tags = this.ComputeTags();
		OnTagsChanged();
	}

	private void HandleAddedSheets(List<IDocument> docs)
	{
		this.tags = this.ComputeTags();
		OnTagsChanged();
	}

	private void HandleRemovedSheets(List<IDocument> docs)
	{
		this.tags = this.ComputeTags();
		OnTagsChanged();
	}

	private void Instance_LoadedProjectChanged(Project docsCollection)
	{
		this.tags = this.ComputeTags();
		OnTagsChanged();
	}
	#endregion

	//========================================================

	public HashSet<string> GetAllTags()
	{
		return tags;
	}

	/// <summary>
	/// Raises OnTagsChanged without recomputing, so listeners re-read the current set as it stands.
	/// </summary>
	public void FIRE_tagsChanged()
	{
		OnTagsChanged();
	}

	//--------------------------
	//-- SUPPORT METHODS
	//--------------------------

	private HashSet<string> ComputeTags()
	{
		List<Sheet> w = SheetsHelper.GetSheets();

		HashSet<string> allTags = new HashSet<string>();
		foreach (Sheet doc in w)
		{
			// Sheets without tags are skipped; duplicate tags across sheets count once.
			if (doc.tags == null)
			{
				continue;
			}
			foreach (string tag in doc.tags)
			{
				allTags.Add(tag);
			}
		}
		return allTags;
	}
}
