/*
 * Row view for a folder node. Refresh mirrors the folder's name, grayed and selected state, open
 * triangle, circle color and rename mode into the UI, and edits in the input field are written
 * back into the node's inputNameString. The open/close button raises OnOpenClose. Ending a rename
 * edit raises OnRenameFinished one frame later when the object is active in the hierarchy, or at
 * once otherwise. BeforeRelease raises it if the row is still in rename mode.
 */
using System;
using System.Collections;
using iGUI;
using ui5;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class DocumentFolderItemView : DocumentItemView
{
    [SerializeField]
    private GameObject triangleContainer;
    [SerializeField]
    private SpriteToggle5 triangleToggle;
    [SerializeField]
    private Image triangleImage;
    [SerializeField]
    private Color triangleNormal;
    [SerializeField]
    private Color triangleGreen;
    [SerializeField]
    private Color triangleBlue;

    [SerializeField]
    public Button openCloseBtn;
    [SerializeField]
    private MultiStateAnimator openCloseBtnState;

    [SerializeField]
    private ColorToggle5 textColor;

    [SerializeField]
    private Toggle5 switchTextAndRenameObjects;
    [SerializeField]
    public InputField inputField;

    private DocumentFolder model;

    public event Action<string> OnRenameFinished;
    public event Action OnOpenClose;

    public override void ResetEvents()
    {
        base.ResetEvents();
        OnRenameFinished = null;
        OnOpenClose = null;
    }

    protected override void Awake()
    {
        base.Awake();
        inputField.onValueChanged.AddListener(RenameValueChangeHandler);
        inputField.onEndEdit.AddListener(RenameFinishedHandler);
        openCloseBtn.onClick.AddListener(FireOpenClose);
    }

    public void Refresh(DocumentFolder data)
    {
        model = data;
        base.Refresh(data);
        textName.text = model.name;
        bool gray = model.isDisabledAsMoveToDestinaton;
        textColor.SetState(!gray);
        // State 1 when selected, otherwise 2 when grayed, otherwise 0, so selection wins over
        // gray.
        openCloseBtnState.SetState(model.isSelected ? 1 : gray ? 2 : 0);
        triangleContainer.SetActive(!model.isFilterMode);
        triangleToggle.SetState(model.isOpen);
        // Blue takes precedence over green when both flags hold.
        triangleImage.color = model.ShowBlueCircle ? triangleBlue : (model.ShowGreenCircle ? triangleGreen : triangleNormal);
        switchTextAndRenameObjects.SetState(model.IsRenameView);
        // The click area is hidden while renaming, so OnClick is not raised then.
        clickAreaBtn.gameObject.SetActive(!model.IsRenameView);

        inputField.text = model.inputNameString;

        if (model.IsRenameView)
        {
            StartCoroutine(DeferredSelect());
        }
    }

    private void FireOpenClose()
    {
        if (OnOpenClose != null)
        {
            OnOpenClose();
        }
    }

    protected void RenameValueChangeHandler(string s)
    {
        if (model != null)
        {
            model.inputNameString = s;
        }
    }

    public override void BeforeRelease()
    {
        if (model != null && model.IsRenameView)
        {
            FireOnRenameFinished(inputField.text);
        }
    }

    protected void RenameFinishedHandler(string s)
    {
        if (gameObject.activeInHierarchy)
        {
            // With a single field there is no focus check, unlike the file view; the one-frame
            // delay is all that stands between the edit end and the event.
            StartCoroutine(DeferredCallBack(s));
        }
        else
        {
            FireOnRenameFinished(s);
        }
    }

    private IEnumerator DeferredSelect()
    {
        yield return null;
        if (gameObject != null && model != null && model.IsRenameView)
        {
            inputField.Select();
        }
    }

    private IEnumerator DeferredCallBack(string s)
    {
        yield return null;
        FireOnRenameFinished(s);
    }

    protected void FireOnRenameFinished(string s)
    {
        if (OnRenameFinished != null)
        {
            OnRenameFinished(s);
        }
    }
}
