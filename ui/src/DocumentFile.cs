/*
 * Wraps one Sheet as a leaf of the document tree. Its name comes from the sheet's path, and it
 * holds the sheet's descriptions, a cached description string and the text typed into its rename
 * fields. It always reports itself as a closed non-folder, and it counts as one selected file when
 * selected in multi-select mode. UpdateNotifications feeds marker counts up to its folders. When
 * the node's place in the tree changes, RefreshAndSavePath rebuilds the sheet's path from the
 * chain of parent folders and saves the sheet if it changed.
 */
using System;
using static ralveto.Project;
using aux;
using System.Collections.Generic;
using System.Linq;

public class DocumentFile : DocumentNode
{
    public string inputNameString = string.Empty;
    public string inputDescString = string.Empty;

    /// <summary>
    /// Starts with an empty handler, so it can be raised without a null check.
    /// </summary>
    public event Action<string, string> OnRenameFinished = (a, b) => { };

    private Dictionary<string, string> _desc;

    /// <summary>
    /// The base name is the path's last element, so Last throws if the sheet's path is empty.
    /// </summary>
    public DocumentFile(Sheet doc)
        : base(doc.path.Last())
    {
        document = doc;
        _desc = document.GetDescriptions();
        RefreshCachedDescription();
    }

    public Sheet document { get; private set; }

    public override Sheet nodeDocument
    {
        get
        {
            return document;
        }
    }

    public override Dictionary<string, string> description
    { 
        get
        {
            return _desc;
        } 
    }

    public string cachedDescription{ get; private set; }

    public override string GetCashedDescription()
    {
        return cachedDescription;
    }

    public void UpdateOnFileChanged()
    {
        if (document != null)
        {
            name = ProjectHelper.Name(document);
            _desc = document.GetDescriptions();
            RefreshCachedDescription();
        }
    }

    private void RefreshCachedDescription()
    {
        if (document != null)
        {
            cachedDescription = DocumentHelper.GetDescription(document);
        }
    }

    public override bool isFolder
    {
        get
        {
            return false;
        }
    }

    public override bool isOpen
    {
        get
        {
            return false;
        }
        set
        {

        }
    }

    public override int UpdateSelectedInChildren()
    {
        return 0;
    }

    public override int GetSelectedFilesCount()
    {
        return isSelectedInMultiSelectMode ? 1 : 0;
    }

    public override void OnRemove()
    {
        document.Remove();
    }

    public override int UpdateNotifications()
    {
        List<SheetMarkers.MarkerCreateData> nonClosedMarkers = Singleton<Markers2>.Instance.GetNonClosedSheetMarkers(document);
        // hasNewNotifications depends only on markers that are unread or have unread comments and
        // pass ShowNotification, while notifications counts every non-closed marker. For example,
        // 5 non-closed markers with 2 unread give 5 and true.
        int unreadCnt = (nonClosedMarkers.FindAll((m) => { return (m.marker.data.Unread || m.marker.data.UnreadComments > 0) && TypeHelper.ShowNotification(m.marker.data); })).Count;
        hasNewNotifications = unreadCnt > 0;
        notifications = nonClosedMarkers.Count;
        return notifications;
    }

    public override DocumentFile Find(Document doc)
    {
        // Matches by UUID, so a different Sheet object for the same document is still found.
        if (document != null && document.UUID == doc.UUID)
        {
            return this;
        }
        return null;
    }


    protected override void SubscribeForView1()
    {
        base.SubscribeForView1();
        (View1 as DocumentFileItemView).OnRenameFinished += (nm, dsc) => OnRenameFinished(nm, dsc);
    }

    protected override void RefreshView1()
    {
        (View1 as DocumentFileItemView).Refresh(this);
    }

    protected override void RefreshView2()
    {
        (View2 as DocumentFileItemView2).Refresh(this);
    }

    public void RefreshAndSavePath()
    {
        List<string> path = new List<string>();
        path.Add(name);
        for (var f = parent; f != null; f = f.parent)
        {
            path.Add(f.name);
        }
        document.path.Clear();
        // Starts at Count - 2 to drop the last name collected, the topmost ancestor, and walks
        // back to give root-first order. For example, file a in folder f under root R collects [a,
        // f, R] and stores [f, a]. A file with no parent ends up with an empty path.
        for (int i = path.Count - 2; i >= 0; --i)
        {
            document.path.Add(path[i]);
        }

        if (document.IsChanged())
        {
            document.SaveChanges();
        }
    }

    public override void RecalculateFilesPath()
    {
        RefreshAndSavePath();
    }
}
