/*
 * Title row of the marker info panel. Refersh sets the title text and resizes the container to the
 * wrapped text height, and the edit button raises onEdit.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;

[RequireComponent(typeof(iGUIElement))]
public class MarkerInfoTitle : MonoBehaviour
{

    [NonSerialized]
    public iGUIElement container;

    [SerializeField]
    private iGUILabel text;

    [SerializeField]
    private Element editButton;

    #region events

    public event Action onEdit;

    #endregion

    void Awake()
    {
        container = GetComponent<iGUIElement>();

        editButton.clickCallback += OnEditClicked;
    }

    void OnEditClicked()
    {
        if (onEdit != null)
            onEdit();
    }

    #region methods

    public void Refersh(string title)
    {
        text.label.text = title;

        RefreshHeight();
    }

    private void RefreshHeight()
    {
        var content = new GUIContent(text.label.text);
        // The text is measured at the label's current width, so the label must already have its
        // laid-out width for the wrapped lines to be counted right.
        var h = text.style.CalcHeight(content, text.getAbsoluteRect().width);

        // Uses the same 51 top and 9 bottom padding as the tags row; a text 20 high gives 80.
        container.setHeight(51 + h + 9);

        container.container.refreshRect();
    }

    #endregion

    public bool Passive
    {
        get
        {
            return editButton != null && editButton.Active;
        }
        set
        {
            if (editButton != null)
                editButton.Passive = value;
        }
    }
}
