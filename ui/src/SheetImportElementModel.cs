/*
 * Holds the state of one page offered for import and relays the page's view interactions to
 * whoever subscribes. The constructor copies the thumbnail paths and extents of the given page
 * from the document description, or marks the element as a failed stub when the description has no
 * pages. Callers set the committed name, description and replacement target, while StartEdit and
 * FinishEdit manage a separate editing copy. Each RefreshView redraws the view from this model and
 * wires every view event to one of the model's public events. Release lets the view run
 * BeforeRelease before the base release.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using static ralveto.Project;

public class SheetImportElementModel : ViewModelBase<SheetImportElementView>
{
    /// <summary>
    /// Committed sheet name, which changes only through SetName; the editing copy below is kept
    /// apart, so ending an edit without applying it leaves this value as it was.
    /// </summary>
    public string sheetName = string.Empty;
    /// <summary>
    /// Working copy filled by StartEdit and passed to OnEditConfirm subscribers when the view
    /// confirms; FinishEdit does not clear it.
    /// </summary>
    public string editingName = string.Empty;
    /// <summary>
    /// True between StartEdit and FinishEdit; ToggleActive(false) also ends editing.
    /// </summary>
    public bool isEditing;
    /// <summary>
    /// Always the inverse of the flag last passed to ToggleActive.
    /// </summary>
    public bool isExcluded;
    public string description = string.Empty;
    public string editingDescription = string.Empty;
    public string filePath;
    /// <summary>
    /// Index of this page within the source document; the constructor uses it to pick the page's
    /// preview entry.
    /// </summary>
    public int pageIndx;
    public string thumbPath;
    public string thumbPathOCR;
    /// <summary>
    /// Stays at one by one when the description has no pages, because the constructor copies
    /// extents only from a page preview.
    /// </summary>
    public Vector2 sheetSize = Vector2.one;
    /// <summary>
    /// Existing sheet this page is to replace, or null; excluding the page clears it, and including
    /// the page again does not restore it.
    /// </summary>
    public Sheet doc2Replace;
    public int rotation = 0;    // Rotation on import
    public bool isLoadingRotatedImg = false;
    public int timesRotated = 0;
    /// <summary>
    /// Holds the list passed to the constructor by reference.
    /// </summary>
    public List<Sheet> existingSheets;

    public bool selectedNew = false;
    public bool selectedOld = false;
    
    public VectorDocumentDesc desc;

    /// <summary>
    /// Used to detect if PDF pages failed to be loaded by PDF renderer
    /// </summary>
    public bool isFailedDocumentStub;

    /// <summary>
    /// Starts as a no-op delegate that subscribers cannot remove, because they hold no reference to
    /// it, so the handlers added in RefreshView never invoke a null field, even when nobody has
    /// subscribed.
    /// </summary>
    private Action OnEditAction = new Action(() =>
    {
    });
    /// <summary>
    /// The accessors update the backing delegate without a lock: each pass combines the subscriber
    /// into the last value seen and swaps it in with CompareExchange only if the field still holds
    /// that value; if another thread changed it meanwhile, CompareExchange returns the newer
    /// delegate and the loop retries from it. Every other event in this class repeats this pattern.
    /// </summary>
    public event System.Action OnEdit
    {
        add
        {
            Action previous;
            Action current = this.OnEditAction;
            do
            {
                previous = current;
                Action updated = (Action)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<Action>(ref this.OnEditAction, updated, previous);
            }
            while (current != previous);
        }
        // Removal uses the same retry loop; Delegate.Remove returns the list unchanged if the
        // handler was never added.
        remove
        {
            Action previous;
            Action current = this.OnEditAction;
            do
            {
                previous = current;
                Action updated = (Action)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<Action>(ref this.OnEditAction, updated, previous);
            }
            while (current != previous);
        }
    }

    /// <summary>
    /// Default handler ignores both arguments, which RefreshView supplies as the edited name and
    /// then the edited description.
    /// </summary>
    private Action<string, string> OnEditConfirmAction = new Action<string, string>((a, b) => {
    });
    public event Action<string, string> OnEditConfirm
    {
        add
        {
            Action<string, string> previous;
            Action<string, string> current = this.OnEditConfirmAction;
            do
            {
                previous = current;
                Action<string, string> updated = (Action<string, string>)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<Action<string, string>>(ref this.OnEditConfirmAction, updated, previous);
            }
            while (current != previous);
        }
        remove
        {
            Action<string, string> previous;
            Action<string, string> current = this.OnEditConfirmAction;
            do
            {
                previous = current;
                Action<string, string> updated = (Action<string, string>)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<Action<string, string>>(ref this.OnEditConfirmAction, updated, previous);
            }
            while (current != previous);
        }
    }

    private System.Action OnEditCancelAction = new System.Action(() =>
    {
    });

    public event System.Action OnEditCancel
    {
        add
        {
            System.Action previous;
            System.Action current = this.OnEditCancelAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnEditCancelAction, updated, previous);
            }
            while (current != previous);
        }
        remove
        {
            System.Action previous;
            System.Action current = this.OnEditCancelAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnEditCancelAction, updated, previous);
            }
            while (current != previous);
        }
    }
    
    private System.Action OnConnectClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnConnectClicked
    {
        add
        {
            System.Action previous;
            System.Action current = this.OnConnectClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnConnectClickedAction, updated, previous);
            }
            while (current != previous);
        }
        remove
        {
            System.Action previous;
            System.Action current = this.OnConnectClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnConnectClickedAction, updated, previous);
            }
            while (current != previous);
        }
    }
    
    private System.Action OnDisconnectClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnDisconnectClicked
    {
        add
        {
            System.Action previous;
            System.Action current = this.OnDisconnectClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnDisconnectClickedAction, updated, previous);
            }
            while (current != previous);
        }
        remove
        {
            System.Action previous;
            System.Action current = this.OnDisconnectClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnDisconnectClickedAction, updated, previous);
            }
            while (current != previous);
        }
    }
    
    private System.Action OnExcludeClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnExcludeClicked
    {
        add
        {
            System.Action previous;
            System.Action current = this.OnExcludeClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnExcludeClickedAction, updated, previous);
            }
            while (current != previous);
        }
        remove
        {
            System.Action previous;
            System.Action current = this.OnExcludeClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnExcludeClickedAction, updated, previous);
            }
            while (current != previous);
        }
    }

    private System.Action OnIncludeClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnIncludeClicked
    {
        add
        {
            System.Action previous;
            System.Action current = this.OnIncludeClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnIncludeClickedAction, updated, previous);
            }
            while (current != previous);
        }
        remove
        {
            System.Action previous;
            System.Action current = this.OnIncludeClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnIncludeClickedAction, updated, previous);
            }
            while (current != previous);
        }
    }

    private System.Action OnNewPreviewClickedAction = new System.Action(() =>
    {
    });

    /// <summary>
    /// Raised from the view's OnImportedDocClicked, not from its old-document click.
    /// </summary>
    public event System.Action OnNewPreviewClicked
    {
        add
        {
            System.Action previous;
            System.Action current = this.OnNewPreviewClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnNewPreviewClickedAction, updated, previous);
            }
            while (current != previous);
        }
        remove
        {
            System.Action previous;
            System.Action current = this.OnNewPreviewClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnNewPreviewClickedAction, updated, previous);
            }
            while (current != previous);
        }
    }

    private System.Action OnOldPreviewClickedAction = new System.Action(() =>
    {
    });

    /// <summary>
    /// Raised from the view's OnOldDocClicked.
    /// </summary>
    public event System.Action OnOldPreviewClicked
    {
        add
        {
            System.Action previous;
            System.Action current = this.OnOldPreviewClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnOldPreviewClickedAction, updated, previous);
            }
            while (current != previous);
        }
        remove
        {
            System.Action previous;
            System.Action current = this.OnOldPreviewClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnOldPreviewClickedAction, updated, previous);
            }
            while (current != previous);
        }
    }

    private System.Action OnRotateClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnRotateClicked
    {
        add
        {
            System.Action previous;
            System.Action current = this.OnRotateClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnRotateClickedAction, updated, previous);
            }
            while (current != previous);
        }
        remove
        {
            System.Action previous;
            System.Action current = this.OnRotateClickedAction;
            do
            {
                previous = current;
                System.Action updated = (System.Action)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnRotateClickedAction, updated, previous);
            }
            while (current != previous);
        }
    }

    /// <summary>
    /// rotation defaults to zero and is stored as given; when the description has pages, pageIndx
    /// must address an entry of desc.previewDescs, since it is used there as the lookup key.
    /// </summary>
    public SheetImportElementModel(VectorDocumentDesc desc, string filePath, int pageIndx,
        List<Sheet> existingSheets, int rotation = 0)
    {
        this.desc = desc;
        this.filePath = filePath;
        this.pageIndx = pageIndx;

        // A page count of zero or below takes the stub branch: thumbPath and thumbPathOCR stay
        // null and sheetSize keeps its one-by-one default.
        if (desc.pagesCount > 0)
        {
            var sheetPreview = desc.previewDescs[pageIndx];

            thumbPath = sheetPreview.thumbPath;
            thumbPathOCR = sheetPreview.previewOCRpath;
            sheetSize = sheetPreview.extents;
        }
        else
        {
            isFailedDocumentStub = true;
        }

        this.existingSheets = existingSheets;
        this.rotation = rotation;
    }

    public void SetDoc2Replace(Sheet doc2Replace)
    {
        this.doc2Replace = doc2Replace;
    }

    public void SetName(string name)
    {
        sheetName = name;
    }

    public void SetDescription(string desc)
    {
        description = desc;
    }

    /// <summary>
    /// Public entry point for redrawing; the work happens in RefreshView.
    /// </summary>
    public void Refresh()
    {
        RefreshView();
    }

    /// <summary>
    /// Only the editing copies change here; sheetName and description change only through SetName
    /// and SetDescription.
    /// </summary>
    public void StartEdit(string editSheetName, string editDescName)
    {
        isEditing = true;

        editingName = editSheetName;
        editingDescription = editDescName;
    }

    /// <summary>
    /// Clears only the flag; editingName and editingDescription keep their last values.
    /// </summary>
    public void FinishEdit()
    {
        isEditing = false;
    }

    /// <summary>
    /// ToggleActive(false) sets isExcluded, stops any edit and drops the replacement target;
    /// ToggleActive(true) only clears isExcluded and leaves doc2Replace null.
    /// </summary>
    public void ToggleActive(bool active)
    {
        isExcluded = !active;

        if (isExcluded)
        {
            FinishEdit();
            SetDoc2Replace(null);
        }
    }

    /// <summary>
    /// Does nothing while no view is attached. The handlers below call the backing fields when the
    /// view fires, not when the refresh runs, so subscribers added to the model after this refresh
    /// are still reached.
    /// </summary>
    protected override void RefreshView()
    {
        if (View != null)
        {
            // Runs before the handlers below are attached, because every call of this method
            // attaches a new set.
            View.ResetEvents();

            View.Refresh(this);

            View.OnEdit += () =>
            {
                OnEditAction();
            };

            // editingName and editingDescription are read when the confirm fires, so changes made
            // to them after this refresh are passed on.
            View.OnEditConfirm += () =>
            {
                OnEditConfirmAction(editingName, editingDescription);
            };

            View.OnEditCancel += () =>
            {
                OnEditCancelAction();
            };

            View.OnConnectClicked += () =>
            {
                OnConnectClickedAction();
            };

            View.OnDisconnectClicked += () =>
            {
                OnDisconnectClickedAction();
            };

            View.OnExcludeClicked += () =>
            {
                OnExcludeClickedAction();
            };

            View.OnIncludeClicked += () =>
            {
                OnIncludeClickedAction();
            };

            // The view's old-document click maps to OnOldPreviewClicked, and its imported-document
            // click maps to OnNewPreviewClicked.
            View.OnOldDocClicked += () =>
            {
                OnOldPreviewClickedAction();
            };

            View.OnImportedDocClicked += () =>
            {
                OnNewPreviewClickedAction();
            };

            View.OnRotateClicked += () =>
            {
                OnRotateClickedAction();
            };
        }
    }

    /// <summary>
    /// The view gets BeforeRelease first, while this model still refers to it; base.Release runs
    /// afterwards whether or not a view is attached.
    /// </summary>
    public override void Release()
    {
        if (View != null)
        {
            View.BeforeRelease();
        }

        base.Release();
    }
}
