using System;
using UnityEngine;

//implements a communication contrat between a markup object in DocumentView world and C++
//holds the current markup state for change detection and an export the data structure to C++
sealed class VectorDocumentMarkup
{
    /// <summary>
    /// Bit flags so that data and layer changes can be pending at the same time and synced
    /// together.
    /// </summary>
    [Flags]
    public enum EChanges
    {
        None = 0,
        Data = 1 << 0,
        Layer = 1 << 1
    };

    ///<summary>
    /// Handle of the markup created in C++
    ///</summary>
    public IntPtr handle;

    ///<summary>
    /// data to be passed to C++ markup / communicating state with C++
    ///</summary>
    public VectorDocumentProcessor.MarkupData data;

    ///<summary>
    /// Was the markup deleted in the GUI world
    ///</summary>
    public bool deleted;

    ///<summary>
    /// Was the data changed since last sync
    ///</summary>
    public EChanges changed;

    ///<summary>
    /// Markup layer
    ///</summary>
    public int layer;

    public VectorDocumentMarkup()
    {
        handle = System.IntPtr.Zero;
        data = new VectorDocumentProcessor.MarkupData();
        deleted = false;
        // Starts with the Data bit set so that the first Update pushes the initial data after
        // creating the native markup.
        changed = EChanges.Data;
    }
    public bool Update(bool bNewHandle)
    {
        // A deleted markup clears its native counterpart, but the handle is kept, so every later
        // Update clears it again.
        if(deleted)
        {
            if(handle != System.IntPtr.Zero)
            {
                VectorDocumentProcessor.Instance.DoClearMarkup(handle);
            }
            return false;
        }
        
        // Creates a native markup when forced or when none exists yet; with bNewHandle the old
        // handle is overwritten without being cleared.
        if(bNewHandle || handle == System.IntPtr.Zero)
        {
            VectorDocumentProcessor.Instance.DoCreateMarkup(data.markupType, ref handle);
        }

        if((changed & EChanges.Data) == EChanges.Data)
        {
            VectorDocumentProcessor.Instance.DoUpdateMarkup(handle, ref data);
        }

        if((changed & EChanges.Layer) == EChanges.Layer)
        {
            VectorDocumentProcessor.Instance.DoChangeLayer(handle, layer);
        }
        // Pending flags are cleared only after the create and sync calls have been issued, so no
        // change is lost.
        changed = EChanges.None;

        // Returns false only for deleted markups, so callers can tell which markups are still
        // live.
        return true;
    }
};
