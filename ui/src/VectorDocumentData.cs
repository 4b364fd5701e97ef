/*
 * Data holders passed between VectorDocumentProcessor and the views: per-page descriptors with
 * extents and native handles, per-document data with a list of referrers, sheet preview and render
 * result records, and a pairing of an instance id with a texture.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public sealed class VectorDocumentPageDesc {
    public string name;
    public int pageIdx;
    public Vector2 extents = Vector2.zero;
    /// <summary>
    /// Stays IntPtr.Zero until set from outside this type.
    /// </summary>
    public IntPtr handle = IntPtr.Zero;
};

//per loaded document
public sealed class VectorDocumentData
{
    /// <summary>
    /// Native handle given at construction.
    /// </summary>
    public IntPtr handle;
    public int pagesCount;
    public List<VectorDocumentPageDesc> pagesDesc = new List<VectorDocumentPageDesc>();

    //used to prevent unloading of document if preview open it
    List<System.Object> refs = new List<System.Object>();

    public VectorDocumentData(IntPtr _handle)
    {
        handle = _handle;
    }

    public void AddRef(System.Object referal)
    {
        // The same referrer can be added more than once; each RemoveRef removes one entry, so
        // calls must be paired.
        refs.Add(referal);
    }

    public void RemoveRef(System.Object referal)
    {
        refs.Remove(referal);
    }

    public bool IsReferredBy(System.Object referal)
    {
        return refs.Contains(referal);
    }

    public bool IsReferred
    {
        // True while at least one referrer entry remains.
        get{ return refs.Count > 0; }
    }
};

public sealed class VectorDocumentSheetPreviewDesc
{
    public string thumbPath;
    public string previewOCRpath;
    public string sheetNameOCR;
    public bool isDWF;
    public Vector2 extents = Vector2.zero;
}

public sealed class VectorDocumentDesc
{
    public int pagesCount;
    public List<VectorDocumentSheetPreviewDesc> previewDescs = new List<VectorDocumentSheetPreviewDesc>();
}

public sealed class VectorDocumentDescResult {
    public bool success;
    public List<VectorDocumentDesc> docsDesc;

}

public sealed class VectorDocumentRenderedSheetDesc
{
    public ralveto.Project.Sheet sheet;
    public Vector2 imageSize;
    public byte[] pixels;
    public int length;
};

//may throw poison pills to canceled textures
struct CanceledTexture
{
    public int instId;
    public Texture texture;
    public CanceledTexture(int instId, Texture texture)
    {
        this.instId = instId;
        this.texture = texture;
    }
};
