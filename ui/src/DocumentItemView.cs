/*
 * Base for document tree row views. It places the row by y, forwards single and double clicks as
 * OnClick and OnDoubleClick, and on Refresh applies the node's blue background and indents the row
 * by the node's offset. Subclasses call this Refresh from their own overloads. ResetEvents drops
 * all handlers so a reused view starts clean.
 */
using System;
using iGUI;
using ui5;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public abstract class DocumentItemView : MonoBehaviour, IView5
{
    [SerializeField]
    public RectTransform rect;
    [SerializeField]
    public Text textName;

    [SerializeField]
    //required only for styling purposes
    private ColorToggle5 backgroundColorToggle;
    [SerializeField]
    private HorizontalLayoutGroup horizontal;

    [SerializeField]
    public Button clickAreaBtn;
    [SerializeField]
    public DoubleClickButton doubleClickBtn;
    private DocumentNode model;

    public event Action OnClick;
    public event Action OnDoubleClick;

    public bool reparentOnRecycle
    {
        get { return true; }
    }

    public virtual void ResetEvents()
    {
        OnClick = null;
        OnDoubleClick = null;
    }

    public void Repaint(float y)
    {
        // The y is negated because anchored y grows upward while rows stack downward.
        rect.anchoredPosition = new Vector2(0, -y);
    }

    protected virtual void Awake()
    {
        clickAreaBtn.onClick.AddListener(FireOnClick);
        doubleClickBtn.onDoubleClick.AddListener(FireOnDoubleClick);
    }

    protected void Refresh(DocumentNode data)
    {
        model = data;
        backgroundColorToggle.SetState(model.ShowBlueBackground);
        // The padding is assigned back after editing, so the layout group picks up the new left
        // indent.
        RectOffset newOffset = horizontal.padding;
        newOffset.left = model.offset;
        horizontal.padding = newOffset;
    }

    protected void FireOnClick()
    {
        if (OnClick != null)
        {
            OnClick();
        }
    }

    protected void FireOnDoubleClick()
    {
        if (OnDoubleClick != null)
        {
            OnDoubleClick();
        }
    }

    public abstract void BeforeRelease();
}
