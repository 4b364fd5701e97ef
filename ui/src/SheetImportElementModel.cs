using System;
using System.CodeDom;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using static ralveto.Project;

public class SheetImportElementModel : ViewModelBase<SheetImportElementView>
{
    public string sheetName = string.Empty;
    public string editingName = string.Empty;
    public bool isEditing;
    public bool isExcluded;
    public string description = string.Empty;
    public string editingDescription = string.Empty;
    public string filePath;
    public int pageIndx;
    public string thumbPath;
    public string thumbPathOCR;
    public Vector2 sheetSize = Vector2.one;
    public Sheet doc2Replace;
    /// <summary>
    /// Applied when the page is imported; timesRotated and isLoadingRotatedImg track rotation done
    /// from the row before that.
    /// </summary>
    public int rotation = 0;    // Rotation on import
    public bool isLoadingRotatedImg = false;
    public int timesRotated = 0;
    /// <summary>
    /// Kept by reference as given, so changes the caller makes to the list are seen through this
    /// field.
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
    /// Each backing delegate starts as an empty lambda, so it is never null and the forwarding
    /// calls in RefreshView can invoke it without a null check, even with no subscribers.
    /// </summary>
    private Action OnEditAction = new Action(() =>
    {
    });
    public event System.Action OnEdit
    {
        add
        {
            // Lock-free add: combine with the current list and publish only if no other thread
            // swapped it in between, otherwise retry with the newer list. The same pattern repeats
            // for every event below.
            Action action;
            Action action2 = this.OnEditAction;
            do
            {
                action = action2;
                Action value2 = (Action)Delegate.Combine(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<Action>(ref this.OnEditAction, value2, action);
            }
            while (action2 != action);
        }
        remove
        {
            Action action;
            Action action2 = this.OnEditAction;
            do
            {
                action = action2;
                // Removing a handler that was never added leaves the list unchanged; since the
                // empty starting lambda is never removed, the field stays non-null.
                Action value2 = (Action)Delegate.Remove(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<Action>(ref this.OnEditAction, value2, action);
            }
            while (action2 != action);
        }
    }

    private Action<string, string> OnEditConfirmAction = new Action<string, string>((a, b) => {
    });
    public event Action<string, string> OnEditConfirm
    {
        add
        {
            Action<string, string> action;
            Action<string, string> action2 = this.OnEditConfirmAction;
            do
            {
                action = action2;
                Action<string, string> value2 = (Action<string, string>)Delegate.Combine(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<Action<string, string>>(ref this.OnEditConfirmAction, value2, action);
            }
            while (action2 != action);
        }
        remove
        {
            Action<string, string> action;
            Action<string, string> action2 = this.OnEditConfirmAction;
            do
            {
                action = action2;
                Action<string, string> value2 = (Action<string, string>)Delegate.Remove(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<Action<string, string>>(ref this.OnEditConfirmAction, value2, action);
            }
            while (action2 != action);
        }
    }

    private System.Action OnEditCancelAction = new System.Action(() =>
    {
    });

    public event System.Action OnEditCancel
    {
        add
        {
            System.Action action;
            System.Action action2 = this.OnEditCancelAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Combine(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnEditCancelAction, value2, action);
            }
            while (action2 != action);
        }
        remove
        {
            System.Action action;
            System.Action action2 = this.OnEditCancelAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Remove(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnEditCancelAction, value2, action);
            }
            while (action2 != action);
        }
    }
    
    private System.Action OnConnectClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnConnectClicked
    {
        add
        {
            System.Action action;
            System.Action action2 = this.OnConnectClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Combine(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnConnectClickedAction, value2, action);
            }
            while (action2 != action);
        }
        remove
        {
            System.Action action;
            System.Action action2 = this.OnConnectClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Remove(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnConnectClickedAction, value2, action);
            }
            while (action2 != action);
        }
    }
    
    private System.Action OnDisconnectClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnDisconnectClicked
    {
        add
        {
            System.Action action;
            System.Action action2 = this.OnDisconnectClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Combine(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnDisconnectClickedAction, value2, action);
            }
            while (action2 != action);
        }
        remove
        {
            System.Action action;
            System.Action action2 = this.OnDisconnectClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Remove(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnDisconnectClickedAction, value2, action);
            }
            while (action2 != action);
        }
    }
    
    private System.Action OnExcludeClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnExcludeClicked
    {
        add
        {
            System.Action action;
            System.Action action2 = this.OnExcludeClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Combine(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnExcludeClickedAction, value2, action);
            }
            while (action2 != action);
        }
        remove
        {
            System.Action action;
            System.Action action2 = this.OnExcludeClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Remove(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnExcludeClickedAction, value2, action);
            }
            while (action2 != action);
        }
    }

    private System.Action OnIncludeClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnIncludeClicked
    {
        add
        {
            System.Action action;
            System.Action action2 = this.OnIncludeClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Combine(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnIncludeClickedAction, value2, action);
            }
            while (action2 != action);
        }
        remove
        {
            System.Action action;
            System.Action action2 = this.OnIncludeClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Remove(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnIncludeClickedAction, value2, action);
            }
            while (action2 != action);
        }
    }

    private System.Action OnNewPreviewClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnNewPreviewClicked
    {
        add
        {
            System.Action action;
            System.Action action2 = this.OnNewPreviewClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Combine(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnNewPreviewClickedAction, value2, action);
            }
            while (action2 != action);
        }
        remove
        {
            System.Action action;
            System.Action action2 = this.OnNewPreviewClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Remove(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnNewPreviewClickedAction, value2, action);
            }
            while (action2 != action);
        }
    }

    private System.Action OnOldPreviewClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnOldPreviewClicked
    {
        add
        {
            System.Action action;
            System.Action action2 = this.OnOldPreviewClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Combine(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnOldPreviewClickedAction, value2, action);
            }
            while (action2 != action);
        }
        remove
        {
            System.Action action;
            System.Action action2 = this.OnOldPreviewClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Remove(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnOldPreviewClickedAction, value2, action);
            }
            while (action2 != action);
        }
    }

    private System.Action OnRotateClickedAction = new System.Action(() =>
    {
    });

    public event System.Action OnRotateClicked
    {
        add
        {
            System.Action action;
            System.Action action2 = this.OnRotateClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Combine(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnRotateClickedAction, value2, action);
            }
            while (action2 != action);
        }
        remove
        {
            System.Action action;
            System.Action action2 = this.OnRotateClickedAction;
            do
            {
                action = action2;
                System.Action value2 = (System.Action)Delegate.Remove(action, value);
                action2 = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.OnRotateClickedAction, value2, action);
            }
            while (action2 != action);
        }
    }

    public SheetImportElementModel(VectorDocumentDesc desc, string filePath, int pageIndx,
        List<Sheet> existingSheets, int rotation = 0)
    {
        this.desc = desc;
        this.filePath = filePath;
        this.pageIndx = pageIndx;

        // With no pages, previewDescs is not read; the row becomes a stub with no thumbnail and
        // sheetSize stays Vector2.one, which the isFailedDocumentStub flag marks for callers.
        if (desc.pagesCount > 0)
        {
            // pageIndx must be a valid index into previewDescs whenever pagesCount is above zero;
            // an out-of-range index throws here during construction.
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

    /// <summary>
    /// Passing null clears the replacement, so the page is imported as a new sheet rather than
    /// overwriting an existing one.
    /// </summary>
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
    /// Public entry to the protected RefreshView, which redraws the row and rewires all click
    /// forwarding.
    /// </summary>
    public void Refresh()
    {
        RefreshView();
    }

    /// <summary>
    /// Starts an edit on the working copies only; sheetName and description stay unchanged until a
    /// handler of OnEditConfirm writes them back.
    /// </summary>
    public void StartEdit(string editSheetName, string editDescName)
    {
        isEditing = true;

        editingName = editSheetName;
        editingDescription = editDescName;
    }

    /// <summary>
    /// Only clears the flag; editingName and editingDescription keep their last values until the
    /// next StartEdit.
    /// </summary>
    public void FinishEdit()
    {
        isEditing = false;
    }

    public void ToggleActive(bool active)
    {
        // The active flag is stored inverted: ToggleActive(true) clears isExcluded and
        // ToggleActive(false) sets it.
        isExcluded = !active;

        // Excluding a page also ends any edit in progress and drops its replacement target, so an
        // excluded page never carries a pending rename or a sheet to overwrite. Including it again
        // does not restore either.
        if (isExcluded)
        {
            FinishEdit();
            SetDoc2Replace(null);
        }
    }

    protected override void RefreshView()
    {
        // Without a bound view this does nothing, so handlers are wired only once a view is
        // attached and refreshed.
        if (View != null)
        {
            // Clearing the view's handlers first is what keeps a repeated Refresh from stacking
            // duplicate subscriptions, so one click would otherwise fire the model event once per
            // earlier refresh.
            View.ResetEvents();

            // The view is filled from the model before the handlers are attached, so any event
            // raised while the view redraws is not forwarded.
            View.Refresh(this);

            View.OnEdit += () =>
            {
                OnEditAction();
            };

            View.OnEditConfirm += () =>
            {
                // Passes the editing copies, not sheetName and description; the committed values
                // change only when a subscriber applies them, so cancelling leaves them as they
                // were.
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

            // The view's old and imported document clicks map onto the model's old and new preview
            // events; keep these pairs matched if either side is renamed.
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
    /// The view gets its BeforeRelease call while it is still bound, before the base class releases
    /// it.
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
