/*
 * Row view that shows a name and tints its background when highlighted. It reports a single click
 * as OnAreaClicked(false) and a double click as OnAreaClicked(true). ResetEvents drops every
 * subscriber, so a model refreshing this row can subscribe again without earlier handlers still
 * firing.
 */
using aux;
using iGUI;
using UnityEngine;
using ui.common;
using System;

public class SelectDocumentElementView : MonoBehaviour, IView5 {
    [SerializeField]
    Element container;
    [SerializeField]
    Element label;

    [SerializeField]
    Color highlightedColor;

    public bool reparentOnRecycle { get { return true; } }

    public event Action<bool> OnAreaClicked;

    void Awake() {
        container.clickCallback += () => { if (OnAreaClicked != null) OnAreaClicked(false); };
        container.doubleClickCallback += () =>{ if (OnAreaClicked != null) OnAreaClicked(true); };
    }

    public void ResetEvents() {
        OnAreaClicked = null;
    }

    /// <summary>
    /// Moves the row vertically only; its size and x position are left unchanged.
    /// </summary>
    public void Repaint(float y) { container.positionAndSize.y = y; }

    public void Refresh(SelectDocumentElementModel model) {
        label.Title = model.name;

        // Rows that are not highlighted always fall back to white.
        container.backgroundColor = model.highlighted ? highlightedColor : Color.white;
    }
}
