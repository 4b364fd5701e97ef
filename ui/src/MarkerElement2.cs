/*
 * Holds the selection and highlight state of one marker row and connects it to an optional
 * MarkerElementView. The view's input events are re-raised through this class's own events. State
 * changes go through RefreshState, which derives canSelect from the current mode and from the
 * operations Markers2 allows on the marker's data. Refresh swaps in new marker data, re-applies
 * the current state and reports a changed selection through onSelect. A static table maps each
 * marker status to its display text and color, and the view reads from that table.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;

public class MarkerElement2 : IViewLogic<MarkerElementView>
{
    public enum State
    {
        NORMAL = 1,
        SELECT,
        DELETE,
        MULTI_SELECT
    }

    public enum eHighlight
    {
        NONE = 1,
        WEAK,
        STRONG
    }

    public bool isSelected = default(bool);
    public State curState = State.NORMAL;
    public eHighlight highlight = eHighlight.NONE;

    public bool canSelect = true;

    public event Action<MarkerElement2> onArrow;
    public event Action<MarkerElement2, bool> onSelect;

    public event Action<MarkerElement2> onAreaClicked;

    public event Action<MarkerElement2> onAreaSelectShiftClicked;

    public event Action<MarkerElement2> onAreaDoubleClicked;

    public bool isFiltered
    {
        get;
        set;
    }

    public MarkerComponent markerComponent
    {
        get;
        private set;
    }

    private MarkerElementView _view;
    public MarkerElementView view
    {
        get
        {
            return _view;
        }
    }

    /// <summary>
    /// Refresh runs before any view exists, so only state fields are set here; RefreshState(NORMAL)
    /// then clears any selection.
    /// </summary>
    public MarkerElement2(MarkerComponent comp)
    {
        Refresh(comp);
        RefreshState(State.NORMAL);
        isFiltered = false;
    }

    public void Refresh(MarkerComponent comp)
    {
        markerComponent = comp;

        // The old selection is kept because RefreshState may clear it when the new data no longer
        // permits the current mode. For example, in DELETE mode with deletion now disabled,
        // isSelected drops from true to false and onSelect fires with false.
        bool sel = isSelected;
        RefreshState(curState, isSelected);
        if (sel != isSelected && onSelect != null)
        {
            onSelect(this, isSelected);
        }

        if (_view != null)
        {
            _view.Refresh(this);
        }
    }

    public void SetView(MarkerElementView pView)
    {
        // A second view is ignored until ForgetView detaches the first, so this element's handlers
        // are never attached to two views at once.
        if (_view != null || pView == null)
            return;

        _view = pView;
        _view.onAreaClicked += AreaClicked;
        _view.onAreaDoubleClicked += AreaDoubleClicked;
        _view.onAreaSelectShiftClicked += AreaShiftClicked;
        _view.onArrow += ArrowClicked;
        _view.onSelectClick += SelectClicked;

        pView.Refresh(this);
    }

    public void ForgetView()
    {
        if (_view == null)
            return;

        // Unsubscribing stops a view that is handed to another element from raising clicks on this
        // one.
        _view.onAreaClicked -= AreaClicked;
        _view.onAreaDoubleClicked -= AreaDoubleClicked;
        _view.onAreaSelectShiftClicked -= AreaShiftClicked;
        _view.onArrow -= ArrowClicked;
        _view.onSelectClick -= SelectClicked;

        _view = null;
    }

    public bool IsSelected()
    {
        return isSelected;
    }

    /// <summary>
    /// NORMAL always forces the selection off, and the other modes keep the requested value only
    /// while canSelect holds. For example, RefreshState(NORMAL, true) leaves isSelected false, and
    /// RefreshState(MULTI_SELECT, true) leaves it true only if CanMultiSelect returns true.
    /// </summary>
    public void RefreshState(State t, bool select = false)
    {
        if(t == State.NORMAL)
        {
            select = false;
        }
        curState = t;
        isSelected = select;

        switch (t) {
            case State.DELETE:
                canSelect = CanDelete();
                break;
            case State.MULTI_SELECT:
                canSelect = CanMultiSelect();
                break;
            default:
                canSelect = true;
                break;
        }

        if(!canSelect) {
            isSelected = false;
        }

        if (_view != null) {
            _view.RefreshSelectedState();
        }

    }

    public void ToggleSelectForExport(bool selected) {
        RefreshState(State.SELECT, selected);
    }

    public void ToggleMultiSelect(bool selected) {
        RefreshState(State.MULTI_SELECT, selected);
    }

    public void ToggleSelectForDelete(bool selected)
    {
        RefreshState(State.DELETE, selected);
    }

    public class Status {
        public vim.Marker.StatusEnum status;
        public string text;
        public UnityEngine.Color color;

        public Status(vim.Marker.StatusEnum status, string text, Color color) {
            this.status = status;
            this.text = text;
            this.color = color;
        }
    }

    /// <summary>
    /// Built lazily on the first read of statuses. A status with no entry here makes the view's
    /// lookup throw KeyNotFoundException.
    /// </summary>
    private static Dictionary<Marker.StatusEnum, Status> _statuses;
    public static Dictionary<Marker.StatusEnum, Status> statuses
    {
        get
        {
            if (_statuses == null)
            {
                InitStatuses();
            }

            return _statuses;
        }
        private set
        {
            _statuses = value;
        }
    }

    private static void InitStatuses()
    {
        statuses = new Dictionary<Marker.StatusEnum, Status>();

        Status s1 = new Status(Marker.StatusEnum.Open, "StatusOpen", ColorsDef.FromInt(211, 39, 50));
        Status s2 = new Status(Marker.StatusEnum.InProgress, "In Progress", ColorsDef.FromInt(255, 161, 50));
        Status s3 = new Status(Marker.StatusEnum.Closed, "Closed", ColorsDef.FromInt(128, 128, 128));
        Status s4 = new Status(Marker.StatusEnum.Solved, "Solved", ColorsDef.FromInt(80, 179, 45));

        AddStatus(s1);
        AddStatus(s2);
        AddStatus(s3);
        AddStatus(s4);
    }

    private static void AddStatus(Status s)
    {
        statuses[s.status] = s;
    }

    private bool CanMultiSelect()
    {
        Markers2 markers = Markers2.Instance;
        Marker data = markerComponent.data;

        // When every change operation is disabled for the loaded project, multi-select is refused
        // whatever the per-marker operations allow.
        if(LoadedProject.AllChangeOperationsDisabled()) {
            return false;
        }

        // Any single enabled operation, or the ability to change some status, is enough to allow
        // multi-select.
        return markers.IsEnabled(Marker.OP.EXPORT, data) ||
               markers.IsEnabled(Marker.OP.UPLOAD_TO_CLOUD, data) ||
               markers.IsEnabled(Marker.OP.DOWNLOAD_FROM_CLOUD, data) ||
               markers.CanChangeSomeStatus(data) ||
               markers.IsEnabled(Marker.OP.PUBLIC_EXPORT, data) ||
               markers.IsEnabled(Marker.OP.DOWNLOAD_TO_MARKER, data) ||
               markers.IsEnabled(Marker.OP.CHECKIN, data);
    }

    private bool CanDelete()
    {
        return Markers2.Instance.IsEnabled(Marker.OP.DELETE_FROM_TOOL, markerComponent.data);
    }

    /// <summary>
    /// Any highlight other than NONE also shows the selection visual on the marker's game object
    /// and marks the marker as read.
    /// </summary>
    public void SetHighlight(eHighlight highlight) {
        this.highlight = highlight;
        markerComponent.ToggleSelectViewOnGameObject(highlight != eHighlight.NONE);

        if(highlight != eHighlight.NONE) {
            ReadMarker();
        }

        if(_view != null) {
            _view.UpdateView();
        }
    }

    /// <summary>
    /// After Markers2 marks the marker read, Refresh re-runs the state and view updates so the
    /// unread indicator and colors change.
    /// </summary>
    private void ReadMarker() {
        if(markerComponent.data.Unread) {
            bool unread = markerComponent.data.Unread;

            Markers2.Instance.ReadMarker(markerComponent);

            if(unread) {
                Refresh(markerComponent);
            }
        }
    }

    private void ArrowClicked()
    {
        if (onArrow != null)
        {
            onArrow(this);
        }
    }

    /// <summary>
    /// Toggles only the selection and keeps curState. It does nothing when the current mode forbids
    /// selecting this marker.
    /// </summary>
    private void SelectClicked()
    {
        if(canSelect)
        {
            isSelected = !isSelected;
            if (onSelect != null)
            {
                onSelect(this, isSelected);
            }
            if (_view != null)
            {
                _view.RefreshSelectedState();
            }
        }
    }

    private void AreaShiftClicked()
    {
        if (onAreaSelectShiftClicked != null)
        {
            onAreaSelectShiftClicked(this);
        }

    }

    private void AreaClicked()
    {
        // Clicking or double-clicking the row marks the marker read before listeners are told.
        ReadMarker();
        if (onAreaClicked != null)
        {
            onAreaClicked(this);
        }
    }

    private void AreaDoubleClicked()
    {
        ReadMarker();
        if (onAreaDoubleClicked != null)
        {
            onAreaDoubleClicked(this);
        }
    }
}
