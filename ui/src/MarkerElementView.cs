/*
 * Draws one marker row in the iGUI list: labels for number, assignee, title and unread comments, a
 * status badge, toggle buttons for each mode, and colors for highlight, deadline, unread and
 * offline states. Awake wires the iGUI controls to private handlers that re-raise plain events,
 * and MarkerElement2 subscribes to these in its SetView. Refresh must be called with the owning
 * element before RefreshSelectedState or UpdateView, since both read the element and marker data
 * it stores. SetView chooses colors by a fixed precedence: strong highlight first, then deadline.
 */
using System.Collections.Generic;
using System;
using iGUI;
using UnityEngine;
using vim;
using ui.common;
using aux;
using Color = UnityEngine.Color;

public class MarkerElementView : MonoBehaviour, IView
{
    [SerializeField]
    public iGUIElement container;
    [SerializeField]
    private Area areaButton; //tap in marker area
    private iGUIElement arrowBtnElement;
    [SerializeField]
    private iGUIElementController arrowBtn; //tap arrow

    //new selection state btn's
    [SerializeField]
    private ToggleButton selectBtn;
    [SerializeField]
    private ToggleButton selectMultipleBtn;
    [SerializeField]
    private ToggleButton deleteBtn;

    [SerializeField]
    private iGUILabel labelId;
    [SerializeField]
    private iGUILabel labelNum;
    [SerializeField]
    private iGUILabel labelWho;
    [SerializeField]
    private iGUILabel labelNotificationsNum;
    [SerializeField]
    private iGUILabel text;
    [SerializeField]
    private iGUIElement newIndicatorContainer; // shows red strip as read/unread indicator

    [SerializeField]
    private iGUIElement notificationContainer;

    [SerializeField]
    private iGUIElement notificationBackground;

    [SerializeField]
    private iGUIElement markerBackground;

    [SerializeField]
    private iGUIElement highlightBordersContainer;
    [SerializeField]
    private List<iGUIElement> highlightBorders;

    [SerializeField]
    private MarkerStatus guiStatus;
    [SerializeField]
    private List<iGUIElement> offlineElements;

    private MarkerElement2 elem;
    private Marker data;

    public event Action onArrow;

    public event Action onSelectClick;

    public event Action onAreaClicked;

    public event Action onAreaSelectShiftClicked;

    public event Action onAreaDoubleClicked;

    private void Awake()
    {
        // Cached because RefreshSelectedState enables and disables the arrow's iGUIElement rather
        // than its controller.
        arrowBtnElement = arrowBtn.GetComponent<iGUIElement>();
        arrowBtn.clickCallback += ArrowClicked;
        // All three mode buttons share one handler. Only the button for the current mode is
        // enabled, so a click on any of them means toggle selection.
        selectBtn.clickCallback += OnSelectClick;
        selectMultipleBtn.clickCallback += OnSelectClick;
        deleteBtn.clickCallback += OnSelectClick;
        areaButton.clickCallback += AreaClicked;
        areaButton.doubleClickCallback += AreaDoubleClicked;
        // The detail callbacks are used only for shift-clicks; see AreaDetailClicked.
        areaButton.clickCallbackWithDetails += AreaDetailClicked;
        deleteBtn.clickCallbackWithDetails += AreaDetailClicked;
        selectBtn.clickCallbackWithDetails += AreaDetailClicked;
        selectMultipleBtn.clickCallbackWithDetails += AreaDetailClicked;
    }

    // sometimes this "deleted" object can receive some call about its disabled state after deletion
    // prevent this by resetting all the event handlers within parent
    // C# doesn't support wildcard delete for listeners, so do it manually
    public void ResetEvents()
    {
        onArrow = null;
        onSelectClick = null;
        onAreaClicked = null;
        onAreaSelectShiftClicked = null;
        onAreaDoubleClicked = null;
    }

    public GameObject gObject
    {
        get
        {
            return gameObject;
        }
    }

    public void SetY(float y) {
        container.positionAndSize.y = y;
    }

    public void Refresh(MarkerElement2 elem) {
        this.elem = elem;
        // Stores the element and its marker data, which the other refresh methods read.
        data = elem.markerComponent.data;

        RefreshData();
        RefreshSelectedState();
        UpdateView();
    }

    private void RefreshData()
    {
        labelWho.label.text = Markers2.Instance.GetUserName(data.Assigned);
        labelNum.label.text = data.Id.ToString();

        text.label.text = TypeHelper.notNullTitle(data);

        // The badge appears only when notifications are shown for this marker and it has unread
        // comments. The count label is written even while the badge is hidden.
        notificationContainer.setEnabled(TypeHelper.ShowNotification(data) && data.UnreadComments != 0 );
        labelNotificationsNum.label.text = data.UnreadComments.ToString();

        {
            // The marker's status must have an entry in MarkerElement2.statuses, or the indexer
            // throws.
            var statusData = MarkerElement2.statuses[data.Status];
            guiStatus.Refresh(statusData);
        }
    }

    public void RefreshSelectedState()
    {
        var selState = elem.curState;

        // Exactly one control is enabled per mode: the arrow in NORMAL, and the matching toggle
        // button in SELECT, DELETE or MULTI_SELECT.
        arrowBtnElement.enabled = selState == MarkerElement2.State.NORMAL;
        deleteBtn.enabled       = selState == MarkerElement2.State.DELETE;
        selectBtn.enabled       = selState == MarkerElement2.State.SELECT;
        selectMultipleBtn.enabled = selState == MarkerElement2.State.MULTI_SELECT;
        ToggleButton activeBtn = null;
        switch (selState)
        {
            case MarkerElement2.State.DELETE:
                activeBtn = deleteBtn;
                break;
            case MarkerElement2.State.SELECT:
                activeBtn = selectBtn;
                break;
            case MarkerElement2.State.MULTI_SELECT:
                activeBtn = selectMultipleBtn;
                break;
        }

        // activeBtn stays null in NORMAL, so no toggle state is written in that mode.
        if(activeBtn != null) {
            activeBtn.CurrentState = elem.isSelected ? (int)ToggleButton.State.CHECKED : (int)ToggleButton.State.NORMAL;
            // A passive button shows that the current mode does not allow selecting this marker.
            activeBtn.Passive = !elem.canSelect;
        }

    }

    public static Color gray = ColorsDef.FromInt(94, 94, 94);
    public static Color backBlue = ColorsDef.FromInt(182, 216, 255);

    public void UpdateView() {
        // A marker counts as new only while it is unread and notifications are shown for it, which
        // matches the badge rule in RefreshData.
        bool isNew = TypeHelper.ShowNotification(data) && data.Unread;
        bool closed = (data.Status == Marker.StatusEnum.Closed);
        bool isDeadline = IsDeadline(data);
        SetView(isNew, closed, elem.highlight, TypeHelper.IsOffline(data), isDeadline);
    }

    public static bool IsDeadline(Marker data)
    {
        bool notClosed = data.Status != Marker.StatusEnum.Closed;
        // Compares local calendar dates, so a deadline due today already counts. For example, if
        // the deadline's local date equals today the result is true, a day later it is also true,
        // and a day earlier it is false. Closed markers never count.
        return notClosed && !TypeHelper.IsDeadlineNone(data.Deadline) && DateTime.Today >= data.Deadline.ToLocalTime().Date;
    }

    private void ArrowClicked(iGUIElement caller)
    {
        if (onArrow != null)
        {
            onArrow();
        }
    }

    private void OnSelectClick()
    {
        if (onSelectClick != null) {
            onSelectClick();
        }
    }

    private void AreaDetailClicked(EventWrapper e)
    {
        // Plain clicks arrive through the click callbacks, so this handler acts only when Shift is
        // held. In NORMAL mode a shift-click behaves like a plain area click; in the selection
        // modes it raises the shift-select event instead.
        if (!e.Modifiers.Has(EventModifiers.Shift))
            return;

        if (elem.curState == MarkerElement2.State.NORMAL)
            AreaClicked();
        else
        {
            if (onAreaSelectShiftClicked != null)
                onAreaSelectShiftClicked();
        }
    }

    private void AreaClicked()
    {
        if (onAreaClicked != null)
        {
            onAreaClicked();
        }
    }

    private void AreaDoubleClicked()
    {
        if (onAreaDoubleClicked != null)
        {
            onAreaDoubleClicked();
        }
    }

    private void SetView(bool isNew, bool closed, MarkerElement2.eHighlight highlight, bool isOffline, bool isDeadline) {
        offlineElements.ForEach(e => e.setEnabled(isOffline) );

        // Precedence for the status badge: a strong highlight turns it blue, otherwise a deadline
        // turns it red, otherwise guiStatus's own status data is re-applied so that earlier color
        // overrides are undone.
        bool highlighted = highlight == MarkerElement2.eHighlight.STRONG;
        if(highlighted) {
            guiStatus.SetColor(ColorsDef.base_blue);
        } else if(isDeadline) {
            guiStatus.SetColor(Color.red);
        } else {
            guiStatus.Refresh(guiStatus.statusData);
        }

        newIndicatorContainer.enabled = isNew;

        // Unread or strongly highlighted rows use blue on the id and number labels. On the number
        // label, a closed status outranks the deadline red.
        if(highlighted || isNew) {
            labelId.labelColor = ColorsDef.base_blue;
        } else if(isDeadline) {
            labelId.labelColor = ColorsDef.redDeadlineText;
        } else {
            labelId.labelColor = gray;
        }

        if(highlighted || isNew) {
            labelNum.labelColor = ColorsDef.base_blue;
        } else if(closed) {
            labelNum.labelColor = gray;
        } else if(isDeadline) {
            labelNum.labelColor = ColorsDef.redDeadlineText;
        } else {
            labelNum.labelColor = Color.black;
        }

        if(highlighted) {
            labelWho.labelColor = ColorsDef.base_blue;
        } else if (isDeadline) {
            labelWho.labelColor = ColorsDef.redDeadlineText;
        } else {
            labelWho.labelColor = ColorsDef.FromInt(74, 74, 74);
        }

        // The title is gray only for closed markers that are neither new nor strongly highlighted.
        text.labelColor = (highlight == MarkerElement2.eHighlight.STRONG || isNew || !closed) ? Color.black : gray;

        notificationBackground.backgroundColor = isNew ? ColorsDef.base_blue : ColorsDef.notificationGreen;

        // The arrow's scheme is cleared and its normal color set before RefreshAppearence redraws
        // it. It is white on strongly highlighted or overdue rows, whose backgrounds are colored,
        // and gray otherwise.
        arrowBtn.currentScheme = ColorSchemeEnum.None;
        arrowBtn.backgroundColors.normalColor = (highlighted || isDeadline) ? Color.white : gray;
        arrowBtn.RefreshAppearence();

        if(highlighted) {
            markerBackground.backgroundColor = backBlue;
        } else if(isDeadline) {
            markerBackground.backgroundColor = ColorsDef.lightRedInfo;
        } else {
            markerBackground.backgroundColor = Color.white;
        }

        // Borders appear for either highlight level or for a deadline. Any highlight makes them
        // blue, and a deadline alone makes them red. For example, a WEAK highlight on an overdue
        // marker gives blue borders while the background stays light red, because only STRONG
        // counts as highlighted for the background.
        bool isHighlighted = highlight != MarkerElement2.eHighlight.NONE || isDeadline;
        highlightBordersContainer.setEnabled(isHighlighted);

        if (isHighlighted) {
            Color color = highlight != MarkerElement2.eHighlight.NONE ? ColorsDef.base_blue : ColorsDef.redDeadlineText;
            for (int i = 0; i < highlightBorders.Count; ++i) {
                highlightBorders[i].backgroundColor = color;
            }
        }

        // Recomputes the container rect after the color and enabled-state changes above.
        container.refreshRect();
    }
}
