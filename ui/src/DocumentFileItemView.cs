/*
 * Row view for a file node. Refresh copies the node's full name, grayed state, rename mode and
 * stored rename text into the UI, and each edit in the two input fields is written back into the
 * node, so typed text survives refreshes. Ending an edit in either field waits a frame. Once
 * neither field has focus, OnRenameFinished is raised with both texts, one frame later again if
 * the object is still active. BeforeRelease raises it at once while the row is in rename mode.
 */
using iGUI;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.Events;
using System.Collections;

public class DocumentFileItemView : DocumentItemView
{
    [SerializeField]
    private ColorToggle5 textColor;
    [SerializeField]
    private ColorToggle5 iconColor;

    [SerializeField]
    private Toggle5 switchTextAndRenameObjects;
    [SerializeField]
    public InputField inputNameField;
    [SerializeField]
    public InputField inputDescField;

    private DocumentFile model;

    public event Action<string, string> OnRenameFinished;

    public override void ResetEvents()
    {
        base.ResetEvents();
        OnRenameFinished = null;
    }

    protected override void Awake()
    {
        base.Awake();
        inputNameField.onValueChanged.AddListener(NameValueChangeHandler);
        inputNameField.onEndEdit.AddListener(RenameEndEditHandler);
        inputDescField.onValueChanged.AddListener(DescValueChangeHandler);
        inputDescField.onEndEdit.AddListener(RenameEndEditHandler);
    }

    /// <summary>
    /// An object inactive in the hierarchy cannot start the check, so the rename then ends at once.
    /// </summary>
    private void RenameEndEditHandler(string s)
    {
        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(CheckForRenameFinished());
        }
        else
        {
            FireOnRenameFinished(inputNameField.text, inputDescField.text);
        }
    }

    public void Refresh(DocumentFile data)
    {
        model = data;
        base.Refresh(data);
        textName.text = aux.DocumentHelper.GetFullName(model.document);
        bool gray = model.isDisabledAsMoveToDestinaton;
        textColor.SetState(!gray);
        iconColor.SetState(!gray);
        switchTextAndRenameObjects.SetState(model.IsRenameView);

        inputNameField.text = model.inputNameString;
        inputDescField.text = model.inputDescString;

        if (model.IsRenameView)
        {
            // Selection waits a frame and is skipped if the model has left rename mode by then.
            StartCoroutine(DeferredSelect());
        }
    }

    private IEnumerator DeferredSelect()
    {
        yield return null;
        if (gameObject != null && model != null && model.IsRenameView)
        {
            inputNameField.Select();
        }
    }

    protected void NameValueChangeHandler(string s)
    {
        if (model != null)
        {
            model.inputNameString = s;
        }
    }

    protected void DescValueChangeHandler(string s)
    {
        if (model != null)
        {
            model.inputDescString = s;
        }
    }

    protected IEnumerator CheckForRenameFinished()
    {
        // The one-frame wait lets focus move between the two fields. Tabbing from name to
        // description leaves one field focused, so nothing fires.
        yield return null;
        if (!inputNameField.isFocused && !inputDescField.isFocused)
        {
            // If this object itself was deactivated during the wait, the event is raised directly
            // rather than through another coroutine.
            if (gameObject.activeSelf)
            {
                StartCoroutine(DeferredCallBack(inputNameField.text, inputDescField.text));
            }
            else
            {
                FireOnRenameFinished(inputNameField.text, inputDescField.text);
            }
        }
    }

    /// <summary>
    /// The texts are captured when the edit ends, so later field changes do not alter what is
    /// reported.
    /// </summary>
    private IEnumerator DeferredCallBack(string name, string desc)
    {
        yield return null;
        FireOnRenameFinished(name, desc);
    }

    public override void BeforeRelease()
    {
        if (model != null && model.IsRenameView)
        {
            FireOnRenameFinished(inputNameField.text, inputDescField.text);
        }
    }

    protected void FireOnRenameFinished(string name, string desc)
    {
        if (OnRenameFinished != null)
        {
            OnRenameFinished(name, desc);
        }
    }
}
