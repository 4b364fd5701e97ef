/*
 * Shows one report member as a row. Refresh copies the member's active flag, period and email into
 * the toggle, the period label and the email label. The remove, period and active button callbacks
 * are subscribed in Awake and raised again as plain C# events for the owner to handle. The row
 * keeps the last period and email it was given, so the owner can read them back without the source
 * member.
 */
using iGUI;
using UnityEngine;
using System;

public class ReportingUserElement : MonoBehaviour {
    [SerializeField]
    public iGUIElement container;

    [SerializeField]
    iGUILabel label;

    [SerializeField]
    iGUIToggleButtonController activeButton;

    [SerializeField]
    ui.common.Element periodButton;

    [SerializeField]
    ui.common.StyleController periodStyle;

    [SerializeField]
    ui.common.Element remove;

    public event Action periodButtonClicked;
    public event Action removeButtonClicked;
    public event Action activeButtonClicked;

    /// <summary>
    /// Unity does not serialize this field, and it starts as true on every new instance.
    /// </summary>
    [NonSerialized]
    public bool exist = true;
    public int period { get; private set; }
    public string email { get; private set; }
    /// <summary>
    /// Reads the toggle's live state, so it includes any clicks made since the last Refresh and not
    /// only the member's value.
    /// </summary>
    public bool IsUserActive { get { return activeButton.On; } }

    void Awake() {
        periodButton.clickCallback += HandlePeriodClickCallback;
        activeButton.clickCallback2 += OnClick;
        remove.clickCallback += HandleRemoveClickCallback;
    }

    

    public void Refresh(amazon.lib.RevisionControl.ProjectReportMember member) {
        ToggleActive(member.active);
        SetPeriod(member.period);
        email = member.email;
        label.label.text = member.email;
    }

    public void ToggleActive(bool active) { activeButton.SetState(active); }

    /// <summary>
    /// The displayed text comes from GUIReporting.Period2Text. The style is refreshed only after
    /// the new text and period are set.
    /// </summary>
    public void SetPeriod(int iperiod) {
        periodStyle.SetText(GUIReporting.Period2Text(iperiod));
        period = iperiod;
        periodStyle.RefreshStyle();
    }

    void HandleRemoveClickCallback() {
        if(removeButtonClicked!= null)
            removeButtonClicked();
    }

    void HandlePeriodClickCallback() { if(periodButtonClicked!= null) periodButtonClicked(); }

    /// <summary>
    /// The toggle argument is dropped, so listeners read IsUserActive to learn the new state.
    /// </summary>
    void OnClick(iGUIToggleButtonController btn) { if(activeButtonClicked != null)activeButtonClicked(); }

    
}
