/*
 * Base component for sheet overlays that keeps a serialized marker container aligned with the
 * displayed image rectangle and shows or hides it. A subclass calls Init with a sheet before
 * SetImageRect has any effect, and Clear detaches it again. All gesture callbacks except the
 * abstract Click and DoubleClick return false, so those gestures are left unhandled here.
 */
using UnityEngine;
using iGUI;
using aux;
using aux.MarkupHelper;
using amazon.lib;
using static ralveto.Project;
using vim;
using System.Xml.Serialization;
using Vector2 = UnityEngine.Vector2;

public abstract class CommonSheetButtonsContainer : MonoBehaviour, IGestureHandler {
    [SerializeField]
    protected iGUIElement markers2dContainer;

    protected ralveto.Project.Sheet sheetDoc;
    protected Transform markers2dContainerTransform;

    #region IGestureHandler impl

    /// <summary>
    /// Routed to ZoomWheel, which returns false, so zoom gestures are not consumed here.
    /// </summary>
    public bool ZoomGesture(Vector2 center, float value) {
        return ZoomWheel( center, value );
    }

    public bool ZoomWheel(Vector2 center, float value) {
        return false;
    }

    public bool BlockMouseDown (Vector2 mouse) {
        return false;
    }

    public bool Press(Vector2 mouse) {
        return false;
    }

    public bool Hover (Vector2 mouse) {
        return false;
    }

    public bool DragStart(Vector2 fromMouse, Vector2 delta) {
        return false;
    }

    public void Drag(Vector2 mouse, Vector2 delta) {
    }

    public void FinishDrag() {
    }
    public abstract bool Click(Vector2 mouse);
    public abstract bool DoubleClick(Vector2 mouse);

    #endregion

    /// <summary>
    /// markers2dContainer must be assigned in the inspector before Awake runs.
    /// </summary>
    protected virtual void Awake() {
        markers2dContainerTransform = markers2dContainer.transform;
    }

    #region Visibility

    public bool Visible {
        get { return markers2dContainer.enabled; }
        set {
            ToggleVisible( value );
        }
    }

    #endregion

    /// <summary>
    /// Starts at full screen, so a first rect equal to the screen moves nothing.
    /// </summary>
    private Rect currentImageRect = new Rect (0, 0, Screen.width, Screen.height);

    /// <summary>
    /// Does nothing until Init has supplied a sheet, and again after Clear.
    /// </summary>
    public void SetImageRect (Rect rect) {
        if(null == sheetDoc)
            return;

        ChangeRect( rect );
    }

    private void ChangeRect (Rect rect) {
        bool positionChanged = false;
        bool sizeChanged = false;
        var newPos = rect.position;
        if (!Math2d.ApproximatelySame( currentImageRect.position, newPos ))
        {
            // Positions within 2 units of zero are snapped to it, e.g. (1.5, 30) becomes (0, 30).
            var epsilon = 2.0f;
            if(newPos.x >= -epsilon && newPos.x <= epsilon)
                newPos.x = 0.0f;
            if(newPos.y >= -epsilon && newPos.y <= epsilon)
                newPos.y = 0.0f;
            positionChanged = true;
        }
        if (!Math2d.ApproximatelySame( currentImageRect.size, rect.size ))
        {
            sizeChanged = true;
        }

        if (positionChanged || sizeChanged)
        {
            // A position-only change uses the snapped point; a size change passes the whole rect
            // unsnapped.
            if(!sizeChanged)
                markers2dContainer.setPosition( newPos );
            else
                markers2dContainer.setPositionAndSize( rect );
            currentImageRect = rect;
        }

    }

    private void ToggleVisible (bool visible) {
        markers2dContainer.setEnabled( visible );
    }

    public virtual void Clear () {
        sheetDoc = null;
    }

    protected void Init(ralveto.Project.Sheet _sheetDoc) {
        sheetDoc = _sheetDoc;
    }
}
