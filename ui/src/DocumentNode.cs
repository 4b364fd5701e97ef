using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Document = ralveto.Project.Document;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// Node of the sheets gallery tree (a folder or a sheet): its place in the tree, the flags of the
/// gallery's modes (filter, multi-select, move, rename) and its row views. The views of the two
/// columns and the gradient strip are spawned from the prefabs on the first Repaint and handed back
/// to the pool on Release.
/// </summary>
public abstract class DocumentNode
{
	public event Action OnClick;
	public event Action OnDoubleClick;
	public event Action OnOpenClick;

	public string name;
	public DocumentFolder parent { get; private set; }
	public readonly List<DocumentNode> children = new List<DocumentNode>();

	public bool isSelected;
	public bool isFiltered;
	public bool isFilterMode;
	public bool isMultiSelectMode;
	public bool isSelectedInMultiSelectMode;
	public bool isDeleteMode;
	public bool isDisabledAsMoveToDestinaton;
	public bool hasRightsForCurrentAction = true;
	public bool inPlace = true;
	public bool IsRenameView;
	public bool hasNewNotifications;
	public int notifications;
	public int selectedInChildren;
	public int offset;

	public DocumentItemView View1Prefab;
	public DocumentItemView2 View2Prefab;
	public ui5.ColorToggle5 grdientPrefab;
	public RectTransform parent1;
	public RectTransform parent2;
	public RectTransform parent3;

	protected DocumentItemView View1 { get; private set; }
	protected DocumentItemView2 View2 { get; private set; }
	private ui5.ColorToggle5 gradient;

	protected DocumentNode(string name)
	{
		this.name = name;
	}

	public abstract Dictionary<string, string> description { get; }
	public abstract Sheet nodeDocument { get; }
	public abstract bool isOpen { get; set; }
	public abstract bool isFolder { get; }

	public bool isFile
	{
		get { return !isFolder; }
	}

	public bool ShowBlueBackground
	{
		get { return isSelected || (isMultiSelectMode && isSelectedInMultiSelectMode); }
	}

	public bool ViewsExists
	{
		get { return View1 != null; }
	}

	public abstract int UpdateNotifications();
	public abstract DocumentFile Find(Document doc);
	public abstract int UpdateSelectedInChildren();
	public abstract int GetSelectedFilesCount();
	protected abstract void RefreshView1();
	protected abstract void RefreshView2();

	public virtual string GetCashedDescription()
	{
		return null;
	}

	public virtual void OnRemove()
	{
	}

	public virtual void UnselectFoldersIfNotAllChildrenSelected()
	{
	}

	public virtual void RecalculateFilesPath()
	{
	}

	public void SetParent(DocumentFolder folder)
	{
		parent = folder;
	}

	/// <summary>
	/// Renames the node; the paths of the sheets below (or of the sheet itself) are saved anew.
	/// </summary>
	public void SetName(string newName)
	{
		name = newName;
		RecalculateFilesPath();
		RefreshViews();
	}

	public void RunAction(Action<DocumentNode> action)
	{
		action(this);
		for (int i = 0; i < children.Count; i++)
			children[i].RunAction(action);
	}

	public void RunActionChildrenFirst(Action<DocumentNode> action)
	{
		for (int i = 0; i < children.Count; i++)
			children[i].RunActionChildrenFirst(action);
		action(this);
	}

	public bool HasSelectedElements()
	{
		if (isSelectedInMultiSelectMode)
			return true;
		return children.Exists(c => c.HasSelectedElements());
	}

	/// <summary>
	/// True when this node or a folder above it is selected in multi-select mode.
	/// </summary>
	public bool HasSelectedParent()
	{
		for (DocumentNode node = this; node != null; node = node.parent)
			if (node.isSelectedInMultiSelectMode)
				return true;
		return false;
	}

	/// <summary>
	/// A node is suitable when it is a file (or files are not asked for) and, for visible ones
	/// only, it is not filtered out in filter mode.
	/// </summary>
	public bool IsSuitable(bool searchForFilesOnly, bool onlyVisible)
	{
		if (searchForFilesOnly && !isFile)
			return false;
		return !onlyVisible || !(isFilterMode && isFiltered);
	}

	/// <summary>
	/// Looks through the children from the index on, forward or backward, in the order of the
	/// tree (a folder before its content); closed folders are not entered for visible nodes only,
	/// unless the tree is shown flat by a filter.
	/// </summary>
	public DocumentNode FindNextChildElementInOrder(int index, bool next, bool searchForFilesOnly, bool onlyVisible)
	{
		for (int i = index; i >= 0 && i < children.Count; i += next ? 1 : -1)
		{
			var child = children[i];
			if (next && child.IsSuitable(searchForFilesOnly, onlyVisible))
				return child;
			if (!onlyVisible || child.isOpen || child.isFilterMode)
			{
				var found = child.FindNextChildElementInOrder(next ? 0 : child.children.Count - 1, next, searchForFilesOnly, onlyVisible);
				if (found != null)
					return found;
			}
			if (!next && child.IsSuitable(searchForFilesOnly, onlyVisible))
				return child;
		}
		return null;
	}

	/// <summary>
	/// Removes the nodes below that match; with silent false each removed node (and all below it)
	/// is also removed from the project (OnRemove), else it only leaves the tree.
	/// </summary>
	public void DeleteBy(Predicate<DocumentNode> match, bool silent)
	{
		for (int i = children.Count - 1; i >= 0; i--)
		{
			var child = children[i];
			if (match(child))
			{
				child.RunActionChildrenFirst(n =>
				{
					n.Release();
					if (!silent)
						n.OnRemove();
				});
				children.RemoveAt(i);
				child.parent = null;
			}
			else
			{
				child.DeleteBy(match, silent);
			}
		}
	}

	/// <summary>
	/// Moves every selected node whose folder is not selected itself into the destination folder.
	/// </summary>
	public void MoveSelectedTo(DocumentFolder destination)
	{
		var toMove = new List<DocumentNode>();
		RunAction(n =>
		{
			if (n.isSelectedInMultiSelectMode && n.parent != null && !n.parent.HasSelectedParent()
				&& n != destination && n.parent != destination && !destination.HasAncestor(n))
				toMove.Add(n);
		});
		foreach (var node in toMove)
		{
			node.parent.RemoveChild(node);
			destination.AddChild(node);
		}
	}

	private bool HasAncestor(DocumentNode node)
	{
		for (var p = parent; p != null; p = p.parent)
			if (p == node)
				return true;
		return false;
	}

	public void Clear()
	{
		RunAction(n => n.Release());
		children.Clear();
	}

	public static void OpenHierarchyToElement(DocumentNode node)
	{
		for (var folder = node == null ? null : node.parent; folder != null; folder = folder.parent)
			folder.isOpen = true;
	}

	#region Views

	public void Repaint(float y, float width)
	{
		if (View1 == null)
		{
			View1 = View1Prefab.Spawn(parent1);
			View1.ResetEvents();
			View2 = View2Prefab.Spawn(parent2);
			View2.ResetEvents();
			gradient = grdientPrefab.Spawn(parent3);
			SubscribeForView1();
			View2.OnClick += FireOnClick;
			View2.OnDoubleClick += FireOnDoubleClick;
			View2.OnOpenClick += FireOnOpenClick;
			RefreshViews();
		}
		View1.Repaint(y);
		View2.Repaint(y);
		var gradientRect = (RectTransform)gradient.transform;
		gradientRect.anchoredPosition = new Vector2(0, -y);
		SetWidth(width);
	}

	protected virtual void SubscribeForView1()
	{
		View1.OnClick += FireOnClick;
		View1.OnDoubleClick += FireOnDoubleClick;
	}

	public void RefreshViews()
	{
		if (View1 == null)
			return;
		RefreshView1();
		RefreshView2();
		gradient.SetState(ShowBlueBackground);
	}

	public void SetWidth(float width)
	{
		if (View1 != null && width > 0)
			View1.rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
	}

	public float GetPreferredWidth()
	{
		return View1 == null ? 0 : LayoutUtility.GetPreferredSize(View1.rect, 0);
	}

	public void Release()
	{
		if (View1 == null)
			return;
		View1.BeforeRelease();
		View1.ResetEvents();
		View1.Recycle();
		View1 = null;
		View2.ResetEvents();
		View2.Recycle();
		View2 = null;
		gradient.Recycle();
		gradient = null;
	}

	private void FireOnClick()
	{
		if (OnClick != null)
			OnClick();
	}

	private void FireOnDoubleClick()
	{
		if (OnDoubleClick != null)
			OnDoubleClick();
	}

	private void FireOnOpenClick()
	{
		if (OnOpenClick != null)
			OnOpenClick();
	}

	#endregion
}
