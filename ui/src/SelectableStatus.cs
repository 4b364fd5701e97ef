/*
 * Clickable status entry. Area clicks are forwarded as onClick, and a highlight element, hidden at
 * Awake, can be shown or hidden. Refresh passes status data to the MarkerStatus child, and eType
 * reads the status type back from that child.
 */
using UnityEngine;
using iGUI;
using System;

public class SelectableStatus : MonoBehaviour {
    [SerializeField]
    public iGUIContainer container;
    [SerializeField]
    iGUIAreaButton area;
    [SerializeField]
    iGUIElement highlight;
    [SerializeField]
    MarkerStatus status;

    public event Action onClick;

    void Awake() {
        area.clickCallback += OnClick;
        ToggleHighlight(false);
    }

    void OnClick(iGUIElement caller) { if (onClick != null) onClick(); }

    public void ToggleHighlight(bool enable) { highlight.setEnabled(enable); }

    public void Refresh(MarkerElement2.Status data) { status.Refresh(data); }

    public vim.Marker.StatusEnum eType { get { return status.statusData.status; } }
    
}
