/*
 * Inner node of the document tree. It holds child nodes sorted folders first, then by name, and
 * computes recursive totals over them: selected descendants, selected files, sheets, notifications
 * and file paths. Changing isOpen refreshes the views. FindNextInOrder finds the next or previous
 * node in tree order by trying the following siblings, then climbing to ancestors, and hands each
 * in-folder search to FindNextChildElementInOrder. The blue and green circle flags summarise the
 * children's selection and notifications when the folder is closed or in filter mode.
 */
using static ralveto.Project;
using System.Collections.Generic;
using aux;
using System.Linq;
using System;
using System.Collections;

public class DocumentFolder : DocumentNode
{
    private bool _isOpen;

    public event System.Action OnOpenCloseFolder = () => { };
    public event System.Action<string> OnRenameFinished = (a) => { };

    public string inputNameString = string.Empty;

    public DocumentFolder(string name)
        : base(name)
    {

    }

    public override Dictionary<string, string> description
    {
        get
        {
            return null;
        }
    }

    public override Sheet nodeDocument
    {
        get
        {
            return null;
        }
    }

    public override bool isOpen
    {
        get
        {
            return _isOpen;
        }
        set
        {
            // Views are refreshed only on a real change, so setting the same value again does no
            // work.
            bool isChanged = _isOpen != value;
            _isOpen = value;
            if (isChanged)
            {
                RefreshViews();
            }
        }
    }

    public override bool isFolder
    {
        get
        {
            return true;
        }
    }

    public List<string> GetPath()
    {
        List<string> path = new List<string>();
        // Collects names from this folder up to the root, drops the root's name and reverses. For
        // example, folder b in a under root R gives [b, a, R], then [b, a], then [a, b].
        for (var f = this; f != null; f = f.parent)
        {
            path.Add(f.name);
        }
        if (path.Any())
        {
            path.RemoveAt(path.Count - 1);
        }
        path.Reverse();
        return path;
    }

    public void AddChild(DocumentNode elem)
    {
        if (elem == null)
        {
            return;
        }
        // The parent is set before RecalculateFilesPath because file paths are rebuilt from the
        // parent chain. Sorting after each add keeps folders first and names in order.
        elem.SetParent(this);
        children.Add(elem);
        elem.RecalculateFilesPath();
        children.Sort(new NameComparer());
    }

    private class NameComparer : IComparer<DocumentNode>
    {
        public int Compare(DocumentNode x, DocumentNode y)
        {
            if (x.isFolder == y.isFolder)
            {
                // string.CompareTo compares using the current culture.
                return x.name.CompareTo(y.name);
            }
            else
            {
                return x.isFolder ? -1 : 1;
            }
        }
    }

    /// <summary>
    /// Returns false when the node is not a direct child.
    /// </summary>
    public bool RemoveChild(DocumentNode elem)
    {
        return children.Remove(elem);
    }

    public bool ShowBlueCircle
    {
        get
        {
            // True only when the children are hidden (closed) or filter mode is on, multi-select
            // is active, this folder is unselected and a descendant is selected. Relies on the
            // selectedInChildren value stored by UpdateSelectedInChildren.
            return (isFilterMode || !isOpen) && isMultiSelectMode && !isSelectedInMultiSelectMode && selectedInChildren > 0;
        }
    }

    public bool ShowGreenCircle
    {
        get
        {
            // Needs a non-zero notifications total from UpdateNotifications and is never shown in
            // multi-select mode.
            return (isFilterMode || !isOpen) && !isMultiSelectMode && hasNewNotifications && notifications > 0;
        }
    }

    public override void UnselectFoldersIfNotAllChildrenSelected()
    {
        // Children are handled first, so subfolders are settled before this one. A selected folder
        // stays selected only if every direct child still is, so an empty folder keeps its
        // selection.
        for (int i = 0; i < children.Count; ++i)
        {
            var child = children[i];
            child.UnselectFoldersIfNotAllChildrenSelected();
            if (isSelectedInMultiSelectMode && !child.isSelectedInMultiSelectMode)
            {
                isSelectedInMultiSelectMode = false;
            }
        }
    }

    public override int UpdateSelectedInChildren()
    {
        // Counts every selected descendant, folders included. For example, a selected file plus an
        // unselected subfolder holding two selected files gives 1 + 0 + 2 = 3.
        int sum = 0;
        for (int i = 0; i < children.Count; ++i)
        {
            DocumentNode child = children[i];
            if (child.isSelectedInMultiSelectMode)
            {
                ++sum;
            }
            sum += child.UpdateSelectedInChildren();
        }
        selectedInChildren = sum;
        return selectedInChildren;
    }

    /// <summary>
    /// Unlike UpdateSelectedInChildren, this counts files only, because a folder adds just its
    /// children's counts.
    /// </summary>
    public override int GetSelectedFilesCount()
    {
        int sum = 0;
        for (int i = 0; i < children.Count; ++i)
        {
            sum += children[i].GetSelectedFilesCount();
        }
        return sum;
    }

    public int CountSheets()
    {
        int sum = 0;
        for (int i = 0; i < children.Count; ++i)
        {
            var elem = children[i];
            if (elem.isFile)
            {
                sum += 1;
            }
            else if (elem as DocumentFolder != null)
            {
                sum += (elem as DocumentFolder).CountSheets();
            }

        }
        return sum;
    }

    public override DocumentFile Find(Document doc)
    {
        for (int i = 0; i < children.Count; ++i)
        {
            DocumentFile f = children[i].Find(doc);
            if (f != null)
            {
                return f;
            }
        }
        return null;
    }

    public DocumentFile FindNextFile(Document doc)
    {
        var f1 = Find(doc);
        if (f1 == null)
        {
            return null;
        }
        // Searches files only and ignores visibility. Returns null when doc is not in this tree or
        // no file follows it.
        return FindNextInOrder(f1, true, true, false) as DocumentFile;
    }

    public DocumentFile FindPreviousFile(Document doc)
    {
        var f1 = Find(doc);
        if (f1 == null)
        {
            return null;
        }
        return FindNextInOrder(f1, false, true, false) as DocumentFile;
    }

    public DocumentNode FindPreviousElem(DocumentNode doc)
    {
        // With no node given, the folder itself is the result.
        if (doc == null)
        {
            return this;
        }
        return FindNextInOrder(doc, false, false, true);
    }

    public DocumentNode FindNextInOrder(DocumentNode fchild, bool next, bool searchForFilesOnly, bool onlyVisible)
    {
        DocumentFolder f = fchild.parent;
        if (f == null)
        {
            //file is located in project root, no where to search
            if (fchild.isFolder)
            {
                return fchild.FindNextChildElementInOrder(0, next, searchForFilesOnly, onlyVisible);
            }
            else
            {
                return null;
            }
        }
        while (f != null)
        {
            // Each round moves fchild up to its folder, so its index is looked up one level
            // higher. An index of -1 means the node is not in its parent's list, and the search
            // gives up.
            int elemIndex = f.children.IndexOf(fchild);
            if (elemIndex < 0)
            {
                return null;
            }
            int nextElemIndex;
            if (next)
            {
                // The result can be -1 or Count, and it is passed on unchanged.
                nextElemIndex = elemIndex + 1;
            }
            else
            {
                nextElemIndex = elemIndex - 1;
            }
            var ret = f.FindNextChildElementInOrder(nextElemIndex, next, searchForFilesOnly, onlyVisible);
            if (ret != null)
            {
                return ret;
            }
            fchild = f;
            f = f.parent;
        }
        return null;
    }

    public override int UpdateNotifications()
    {
        // Cleared before summing, so a folder with no children reports 0 and no new notifications.
        hasNewNotifications = false;
        int result = 0;
        for (int i = 0; i < children.Count; ++i)
        {
            result += children[i].UpdateNotifications();
            hasNewNotifications |= children[i].hasNewNotifications;
        }
        notifications = result;
        return notifications;
    }

    protected override void SubscribeForView1()
    {
        base.SubscribeForView1();
        (View1 as DocumentFolderItemView).OnOpenClose += () => OnOpenCloseFolder();
        (View1 as DocumentFolderItemView).OnRenameFinished += (str) => OnRenameFinished(str);
    }

    protected override void RefreshView1()
    {
        (View1 as DocumentFolderItemView).Refresh(this);
    }

    protected override void RefreshView2()
    {
        (View2 as DocumentFolderItemView2).Refresh(this);
    }

    public override void RecalculateFilesPath()
    {
        // Folders hold no path of their own, so they only pass the call down to rebuild each
        // file's path.
        foreach (var child in children)
        {
            child.RecalculateFilesPath();
        }
    }
}
