/*
 * Holds the shared state and helpers for a markup shape drawn over an image, with derived classes
 * supplying hit testing, handles, moving and conversion to vim markup. Style setters raise
 * renderShapeChanged, and that raises selectionChanged, so a caller can tell when to redraw.
 * Positions live in a relative space where both axes are divided by image width and y is flipped;
 * gui2relative and relative2gui convert to the pixel space used to place iGUI line and handle
 * panels. Styles are read from a vim Markup by FillData or from PlayerPrefs by LoadProps, and
 * SaveProps writes them back under keys built from the subclass key and a version string.
 * SavePositionData must run before GetChangePositionData, which pairs the saved position with the
 * current one and then forgets the saved one.
 */
using System;
using System.Collections.Generic;
using iGUI;
using markup;
using UnityEngine;
using vim;
using static vim.Marker;
using aux;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;


/// <summary>
/// Segment between two points, used with PositionLines to lay out one line panel per edge.
/// </summary>
public struct Edge
{
    public Vector2 p1;
    public Vector2 p2;

    public Edge(Vector2 a, Vector2 b)
    {
        p1 = a;
        p2 = b;
    }

    /// <summary>
    /// Linear interpolation: k = 0 gives p1, k = 1 gives p2 and k = 0.5 gives the midpoint; values
    /// outside 0..1 extrapolate past the ends.
    /// </summary>
    public Vector2 GetPointOnEdge(float k)
    {
        return p1 * (1f - k) + p2 * k;
    }

    public Vector2 GetMiddle()
    {
        return (p2 + p1) / 2f;
    }

    /// <summary>
    /// Squared length, so comparisons need no square root.
    /// </summary>
    public float getSqrLength()
    {
        return (p2 - p1).sqrMagnitude;
    }
}

/// <summary>
/// Plain container that mirrors MarkupShape's style properties; the float sizes start at -1 rather
/// than a usable size.
/// </summary>
public class SavedShapeProps
{
    //text markup props
    public ColorTypeEnum eTextColor = ColorTypeEnum.Red;
    public float textSize = -1f;
    public TextAlignmentEnum eTextAlignment;

    //stroke markup props
    public float strokeThickness = -1f;
    public ColorTypeEnum eStrokeColor = ColorTypeEnum.Red;
    public LineTypeEnum eStrokeType;

    //fill color markup props
    public ColorTypeEnum eFillColor;
    public OpacityTypeEnum eOpacity;

    //arrow markup props
    public float arrowSize = -1f;
    public ArrowheadTypeEnum arrowStart;
    public ArrowheadTypeEnum arrowEnd;
}

public abstract partial class MarkupShape
{
    /// <summary>
    /// Result of a handle hit test; the parameterless constructor builds the "nothing hit" result:
    /// isValid false, index -1, no cursor, no handle and zero offset.
    /// </summary>
    public class HandleData
    {
        public bool isValid;
        public int index;
        public CursorManager.CURSOR cursor;
        public MarkupHandle handle;
        public Vector2 offset;

        public HandleData(bool isValid, int index, CursorManager.CURSOR cursor, MarkupHandle handle, Vector2 offset)
        {
            this.isValid = isValid;
            this.index = index;
            this.cursor = cursor;
            this.handle = handle;
            this.offset = offset;
        }

        public HandleData()
        {
            isValid = false;
            index = -1;
            cursor = CursorManager.CURSOR.eNONE;
            handle = null;
            offset = Vector2.zero;
        }
    }

    public class ChangePositionData
    {
        public IPositionData from;
        public IPositionData to;
        public ChangePositionData(IPositionData from, IPositionData to)
        {
            this.from = from;
            this.to = to;
        }

        /// <summary>
        /// Keeps this instance's start and takes only the end of pData, so merging a chain of
        /// changes records the earliest start and the latest end.
        /// </summary>
        public void UpdateFromToData(ChangePositionData pData)
        {
            this.to = pData.to;
        }
    }

    /// <summary>
    /// Taken from the static lastId counter, which goes up by one on each construction, so shapes
    /// made in one run get distinct ids.
    /// </summary>
    public int Id { get; private set; }

    protected bool _selectionChanged;
    public bool selectionChanged
    {
	    get { return _selectionChanged; }
	    private set { _selectionChanged = value; }
    }

    protected bool _renderShapeChanged;
    public bool renderShapeChanged
    {
        get
        {
            return _renderShapeChanged;
        }
        // Setting true also sets selectionChanged; setting false leaves selectionChanged as it
        // was.
        set
        {
            _renderShapeChanged = value;
            if(_renderShapeChanged)
                selectionChanged = true;
        }
    }

    protected bool _renderShape = true;
    public bool UpdateRenderShape
    {
        get { return _renderShape; }
        // Only a real change of value flags the shape for re-rendering.
        set
        {
            if (_renderShape!=value)
            {
                _renderShape = value;
                renderShapeChanged = true;
            }
        }
    }

    protected bool _showSelection;
    public bool ShowSelection
    {
        get { return _showSelection; }
        // Hiding the selection also releases the rotation helper panels through ReleaseSelection;
        // any real change marks selection and rect for refresh.
        set
        {
            if(_showSelection==value)
                return;

            _showSelection = value;
            if(_showSelection==false)
                ReleaseSelection();
            selectionChanged = true;
            refreshRect = true;
        } 	
    }

    protected bool isHandlesVisible;

    protected bool isRotationHandlerVisible;

    protected Vector2 imgSize = Vector2.one;

    protected float widthPoints = 1000f;

    protected float _lineThreshold = 6f;
    /// <summary>
    /// Half the stroke thickness plus a 6-pixel margin turned into relative units. Example:
    /// imgSize.x = 600 and thickness 0.01 give 0.005 + 0.01 = 0.015.
    /// </summary>
    protected float lineThreshold
    {
        get { return strokeThickness * 0.5f + _lineThreshold / imgSize.x; }
    }

    protected float _handleThresholdSqr = 11f * 11f; // the distance in pixels 
    /// <summary>
    /// An 11-pixel radius, squared and turned into squared relative units. With imgSize.x = 1100
    /// the result is 121 / 1210000 = 0.0001, a radius of 0.01. Under touch input it is multiplied
    /// by 4, which doubles the radius to 22 pixels.
    /// </summary>
    protected float handleThresholdSqr
    {
        get
        {
            var defaultThreshold = _handleThresholdSqr / (imgSize.x * imgSize.x);
            if (Input.touchCount > 0)
                return 4f * defaultThreshold;
            return defaultThreshold;
        }
    }

    protected float _dist2RotationHandle = 30f;
    /// <summary>
    /// A fixed 30-pixel distance expressed in relative units by dividing by image width.
    /// </summary>
    protected float dist2RotationHandle
    {
        get { return _dist2RotationHandle / imgSize.x; }
    }

    /// <summary>
    /// DrawRotationHelper divides 360 and 45 by this value: 15 gives 24 ticks with a long one every
    /// third. The value must lie between 1 and 45, or 45 / snapAngle is zero and the tick loop
    /// divides by zero in its modulo.
    /// </summary>
    protected int snapAngle = 15;
    protected float snapRadiusDeg = 2f;
    protected Transform containerTransform;
    protected iGUIPanel linePrefab;
    protected MarkupHandle handlePrefab;
    private iGUIPanel mouseRotationDragLine;
    private MarkupHandle mouseRotationDragHandle;
    private List<iGUIPanel> rotationGizmoLines = new List<iGUIPanel>();

    protected IPositionData oldPositionData;

    /// <summary>
    /// Set whenever panels are spawned or the selection is shown or hidden.
    /// </summary>
    public bool refreshRect = true;

    private string _text = string.Empty;
    private float _textSize;
    private TextAlignmentEnum _textAlignment;
    private ColorTypeEnum _eTextColor = ColorTypeEnum.Red;
    private float _strokeThickness = 0.001f;
    private ColorTypeEnum _eStrokeColor = ColorTypeEnum.Red;
    private LineTypeEnum _eStrokeType = LineTypeEnum.Type1;
    private ColorTypeEnum _eFillColor;
    private OpacityTypeEnum _eOpacity;
    private float _arrowSize = 1f;
    private ArrowheadTypeEnum _arrowStart;
    private ArrowheadTypeEnum _arrowEnd = ArrowheadTypeEnum.Type2;

    public abstract StatActionType StatisticsEvent { get; }

    /// <summary>
    /// Copies prefabs, container, image size and width points from the shared data and takes the
    /// next id; the style fields keep their initializer values until FillData or LoadProps runs.
    /// </summary>
    public MarkupShape(MarkupManager.AuxData data)
    {
        this.linePrefab = data.linePrefab;
        this.handlePrefab = data.handlePrefab;
        this.containerTransform = data.markupsContainer.gameObject.transform;
        this.imgSize = data.imgSize;
        this.widthPoints = data.widthPoints;
        this.Id = lastId++;
    }

    protected abstract IPositionData GetCurrentPositionData();

    public void SavePositionData()
    {
        oldPositionData = GetCurrentPositionData();
    }

    /// <summary>
    /// Returns null when nothing was saved. The saved position is cleared, so a second call returns
    /// null until SavePositionData runs again.
    /// </summary>
    public ChangePositionData GetChangePositionData()
    {
        if (oldPositionData != null)
        {
            var data = new ChangePositionData(oldPositionData, GetCurrentPositionData());
            oldPositionData = null;
            return data;
        }

        return null;
    }

    public string text
    {
        get { return _text; }
        // Equal text is ignored so an unchanged value raises no redraw.
        set
        {
            if(_text==value)return;
            _text = value;
            renderShapeChanged = true;
        }
    }

    public Color textColor {
        // Looked up from the enum on each read, so it follows eTextColor.
        get { return ColorsDef.markupColors[_eTextColor];}
    }

    public ColorTypeEnum eTextColor {
        get { return _eTextColor; }
        set {
            if(_eTextColor==value)return;
            _eTextColor = value;
            renderShapeChanged = true;
        }
    }

    public float textSize {
        get { return _textSize; }
        // Unlike the color and alignment setters, this one flags a change even when the value is
        // the same.
        set {
            _textSize = value;
            renderShapeChanged = true;
        }
    }

    public TextAlignmentEnum textAlignment {
        get { return _textAlignment; }
        set {
            if(_textAlignment==value)return;
            _textAlignment = value;
            renderShapeChanged = true;
        }
    }

    public float strokeThickness {
        get { return _strokeThickness; }
        set {
            _strokeThickness = value;
            renderShapeChanged = true;
        }
    }

    public Color strokeColor {
        get { return ColorsDef.markupColors[_eStrokeColor];}
    }

    public ColorTypeEnum eStrokeColor {
        get { return _eStrokeColor; }
        set {
            if(_eStrokeColor==value)return;
            _eStrokeColor = value;
            renderShapeChanged = true;
        }
    }

    public LineTypeEnum eStrokeType {
        get { return _eStrokeType; }
        set {
            _eStrokeType = value;
            renderShapeChanged = true;
        }
    }

    public Color fillColor {
        get { return ColorsDef.markupColors[_eFillColor]; }
    }

    public ColorTypeEnum eFillColor {
        get { return _eFillColor; }
        set {
            _eFillColor = value;
            renderShapeChanged = true;
        }
    }


    public float opacity {
        // Resolved from eOpacity through MarkupManager's table on each read.
        get { return MarkupManager.opacityValues[eOpacity]; }
    }

    public OpacityTypeEnum eOpacity {
        get { return _eOpacity; }
        set {
            _eOpacity = value;
            renderShapeChanged = true;
        }
    }

    public float arrowSize {
        get { return _arrowSize; }
        set {
            _arrowSize = value;
            renderShapeChanged = true;
        }
    }

    public ArrowheadTypeEnum eArrowStart {
        get { return _arrowStart; }
        set {
            _arrowStart = value;
            renderShapeChanged = true;
        }
    }

    public ArrowheadTypeEnum eArrowEnd {
        get { return _arrowEnd; }
        set {
            _arrowEnd = value;
            renderShapeChanged = true;
        }
    }

    /// <summary>
    /// A null markup is ignored. Each section (text, stroke, arrow, fill) is applied only when
    /// present, so missing sections leave the current values alone. Integer codes go through the
    /// Convert2 helpers, which fall back to a default when the value is not defined, and every
    /// setter used raises renderShapeChanged.
    /// </summary>
    public void FillData(Markup vimMarkup)
    {
        if (vimMarkup == null)
        {
            return;
        }
        
        var data = vimMarkup.text_data;
        if (data != null)
        {
            text = data.text;
            textAlignment = Convert2AlignmentEnum(data.alignment);
            textSize = data.size;
            eTextColor = Convert2ColorEnum(data.color);
        }

        var stroke = vimMarkup.stroke;
        if (stroke != null)
        {
            eStrokeType = Convert2StrokeEnum(stroke.type);
            eStrokeColor = Convert2ColorEnum(stroke.color);
            strokeThickness = stroke.thickness;
        }

        var arrow = vimMarkup.arrow;
        if (arrow != null)
        {
            arrowSize = arrow.size;
            eArrowStart = Convert2ArrowEnum(arrow.startType);
            eArrowEnd = Convert2ArrowEnum(arrow.endType);
        }

        var fill = vimMarkup.fill;
        if (fill != null)
        {
            eFillColor = Convert2ColorEnum(fill.color);
            eOpacity = Convert2OpacityEnum(fill.opacity);
        }
    }
    /// <summary>
    /// Fill color with its alpha replaced by the resolved opacity, packed as one integer by
    /// TypeHelper.ToIntBGRA.
    /// </summary>
    protected int FillColorBGRA()
    {
        var color = fillColor;
        color.a = opacity;

        return TypeHelper.ToIntBGRA(color);
    }

    /// <summary>
    /// Copies stroke style into the render data; thickness is written the same way in both
    /// branches.
    /// </summary>
    protected void FillStrokeData(ref VectorDocumentProcessor.MarkupData data)
    {
        // A hidden stroke is written as a color with all four channels zero and stroke type 0.
        if (eStrokeType == LineTypeEnum.None)
        {
            Color green = new Color(0f, 0f, 0f, 0f);
            data.strokeColor = TypeHelper.ToIntBGRA(green);
            data.strokeThinkness = strokeThickness;
            data.strokeType = 0;
        }
        else
        {
            data.strokeColor = TypeHelper.ToIntBGRA(strokeColor);
            data.strokeThinkness = strokeThickness;
            // The processor's stroke type is the enum value minus one.
            data.strokeType = (int)eStrokeType - 1;
        }
    }

    private ColorTypeEnum Convert2ColorEnum(int color)
    {
        // Integers that ColorTypeEnum does not define fall back to Red; the converters below
        // follow the same pattern with their own fallbacks.
        return Enum.IsDefined(typeof (ColorTypeEnum), color) ? (ColorTypeEnum) color : ColorTypeEnum.Red;
    }

    private ArrowheadTypeEnum Convert2ArrowEnum(int arrow)
    {
        return Enum.IsDefined(typeof(ArrowheadTypeEnum), arrow) ? (ArrowheadTypeEnum)arrow : ArrowheadTypeEnum.None;
    }

    private OpacityTypeEnum Convert2OpacityEnumFromInt(int opacity)
    {
        return Enum.IsDefined(typeof(OpacityTypeEnum), opacity) ? (OpacityTypeEnum)opacity : OpacityTypeEnum.None;
    }

    private OpacityTypeEnum Convert2OpacityEnum(float opacity)
    {
        // Clamps to 0..1, scales by 10 and rounds up: 0.35 becomes 3.5 and then 4, 0 stays 0, and
        // 1 becomes 10. The result is kept only if OpacityTypeEnum defines that integer, otherwise
        // None.
        int opacityPercentage = Mathf.CeilToInt(10f * Mathf.Clamp01(opacity));
        return Enum.IsDefined(typeof (OpacityTypeEnum), opacityPercentage) ? (OpacityTypeEnum)opacityPercentage : OpacityTypeEnum.None;
    }

    private LineTypeEnum Convert2StrokeEnum(int stroke)
    {
        return Enum.IsDefined(typeof(LineTypeEnum), stroke) ? (LineTypeEnum)stroke : LineTypeEnum.Type1;
    }

    private TextAlignmentEnum Convert2AlignmentEnum(int alignment)
    {
        return Enum.IsDefined(typeof (TextAlignmentEnum), alignment) ? (TextAlignmentEnum)alignment : TextAlignmentEnum.Left;
    }

    /// <summary>
    /// Maps the three vim alignments one to one; any other value becomes Left.
    /// Convert2VimAlignmentEnum below is its inverse with the same fallback.
    /// </summary>
    public static TextAlignmentEnum Convert2AlignmentEnum(MarkupAlignment alignment)
    {
        switch (alignment)
        {
            case (MarkupAlignment.Left):
                return TextAlignmentEnum.Left;
            case (MarkupAlignment.Center):
                return TextAlignmentEnum.Center;
            case (MarkupAlignment.Right):
                return TextAlignmentEnum.Right;
            default:
                return TextAlignmentEnum.Left;
        }
    }

    public static MarkupAlignment Convert2VimAlignmentEnum(TextAlignmentEnum alignment)
    {
        switch (alignment)
        {
            case (TextAlignmentEnum.Left):
                return MarkupAlignment.Left;
            case (TextAlignmentEnum.Center):
                return MarkupAlignment.Center;
            case (TextAlignmentEnum.Right):
                return MarkupAlignment.Right;
            default:
                return MarkupAlignment.Left;
        }
    }

    /// <summary>
    /// Writes enums as their integer codes and the thickness unchanged, matching what FillData's
    /// stroke branch reads back.
    /// </summary>
    protected MarkupStroke GetVimStroke()
    {
        return new MarkupStroke((int)eStrokeColor, strokeThickness, (int)eStrokeType);
    }  
    
    protected MarkupFill GetVimFill()
    {
        // Passes the resolved opacity float; FillData turns it back into an enum through
        // Convert2OpacityEnum.
        return new MarkupFill((int)eFillColor, opacity);
    }

    protected MarkupText GetVimText()
    {
        return new MarkupText(text, (int)eTextColor, textSize, Convert2VimAlignmentEnum(textAlignment));
    }

    /// <summary>
    /// Shared across all shapes; each constructor takes the current value and increments it.
    /// </summary>
    private static int lastId = 0;
    private const string version = "31";
    /// <summary>
    /// Keys are SavePropsKey + version + property name, so each shape type keeps its own saved set.
    /// Changing the version makes earlier saves unreachable, and LoadProps then falls back to its
    /// defaults.
    /// </summary>
    protected string VersionSavePropsKey { get { return SavePropsKey + version; } }
    private string keyTextColor { get { return VersionSavePropsKey + "eTextColor"; } }
    private string keyTextSize { get { return VersionSavePropsKey + "textSize"; } }
    private string keyTextAlignment { get { return VersionSavePropsKey + "textAlignment"; } }
    private string keyStrokeThickness { get { return VersionSavePropsKey + "strokeThickness"; } }
    private string keyStrokeColor { get { return VersionSavePropsKey + "eStrokeColor"; } }
    private string keyStrokeType { get { return VersionSavePropsKey + "eStrokeType"; } }
    private string keyFillColor { get { return VersionSavePropsKey + "eFillColor"; } }
    private string keyOpacity { get { return VersionSavePropsKey + "eOpacity"; } }
    private string keyArrowSize { get { return VersionSavePropsKey + "arrowSize"; } }
    private string keyArrowStart { get { return VersionSavePropsKey + "eArrowStart"; } }
    private string keyArrowEnd { get { return VersionSavePropsKey + "eArrowEnd"; } }

    protected abstract string SavePropsKey { get; }

    /// <summary>
    /// Text size and stroke thickness are multiplied by widthPoints so they are stored in point
    /// units, while arrow size is stored as it is; LoadProps divides the same two values back.
    /// </summary>
    public void SaveProps()
    {
        PlayerPrefs.SetInt(keyTextColor, (int)eTextColor);
        PlayerPrefs.SetFloat(keyTextSize, textSize * widthPoints);
        PlayerPrefs.SetInt(keyTextAlignment, (int)textAlignment);

        PlayerPrefs.SetFloat(keyStrokeThickness, strokeThickness * widthPoints);
        PlayerPrefs.SetInt(keyStrokeColor, (int)eStrokeColor);
        PlayerPrefs.SetInt(keyStrokeType, (int)eStrokeType);

        PlayerPrefs.SetInt(keyFillColor, (int)eFillColor);
        PlayerPrefs.SetInt(keyOpacity, (int)eOpacity);

        PlayerPrefs.SetFloat(keyArrowSize, arrowSize);
        PlayerPrefs.SetInt(keyArrowStart, (int)eArrowStart);
        PlayerPrefs.SetInt(keyArrowEnd, (int)eArrowEnd);
    }

    /// <summary>
    /// Sets defaults first: 14 points of text and a stroke one seventh of that. With widthPoints =
    /// 1000 that gives textSize 0.014 and strokeThickness 0.002.
    /// </summary>
    public void LoadProps()
    {
        float defaultTextSize = 14f;
        textSize = defaultTextSize / widthPoints;
        strokeThickness = textSize / 7f;

        // A missing key returns -1, so only a stored positive size replaces the default.
        float ts = PlayerPrefs.GetFloat(keyTextSize, -1f);
        if (ts > 0)
            textSize = ts / widthPoints;
        // Each enum is read with its current value as the fallback and then checked by its
        // converter, so an undefined stored integer also falls back to a default.
        eTextColor = Convert2ColorEnum(PlayerPrefs.GetInt(keyTextColor, (int)eTextColor));
        textAlignment = Convert2AlignmentEnum(PlayerPrefs.GetInt(keyTextAlignment, (int)textAlignment));

        float st = PlayerPrefs.GetFloat(keyStrokeThickness, -1f);
        if (st > 0)
            strokeThickness = st / widthPoints;
        eStrokeColor = Convert2ColorEnum(PlayerPrefs.GetInt(keyStrokeColor, (int)eStrokeColor));
        eStrokeType = Convert2StrokeEnum(PlayerPrefs.GetInt(keyStrokeType, (int)eStrokeType));

        eFillColor = Convert2ColorEnum(PlayerPrefs.GetInt(keyFillColor, (int)eFillColor));
        eOpacity = Convert2OpacityEnumFromInt(PlayerPrefs.GetInt(keyOpacity, (int)eOpacity));

        arrowSize = PlayerPrefs.GetFloat(keyArrowSize, arrowSize);
        eArrowStart = Convert2ArrowEnum(PlayerPrefs.GetInt(keyArrowStart, (int)eArrowStart));
        eArrowEnd = Convert2ArrowEnum(PlayerPrefs.GetInt(keyArrowEnd, (int)eArrowEnd));
    }

    public virtual bool IsClickedOnText(Vector2 pos)
    {
        return false;
    }

    public virtual bool IsTextElement()
    {
        return false;
    }

    public abstract bool IsClicked(Vector2 pos);

    public virtual void RefreshWithTextExtents(float tWidth, float tHeight)
    {

    }

    public virtual void OnMouseUp()
    {

    }

    public virtual void OnBeforeRender()
    {

    }

    public abstract HandleData GetHandle(Vector2 pos);

    public abstract void DragHandle(Vector2 p1, Vector2 p2, int handle);

    public abstract void Move(Vector2 offset);

    public abstract Vector2 GetMassCenter();

    public abstract Rect GetBounds();
    public abstract void ToggleHandlesVisible(bool select);

    public abstract void DrawSelection();

    /// <summary>
    /// ClearRotationHelper already recycles the drag line and handle and sets them to null, so the
    /// following checks find nothing left to release.
    /// </summary>
    public virtual void ReleaseSelection()
    {
        ClearRotationHelper();
        RecycleLine(ref mouseRotationDragLine);

        if (mouseRotationDragHandle != null)
        {
            mouseRotationDragHandle.Recycle();
            mouseRotationDragHandle = null;
        }
    }
    
    public abstract void SetPositionFromData(IPositionData pData);

    public abstract vim.Marker.Markup Convert2Vim();

    /// <summary>
    /// Every threshold and coordinate conversion depends on imgSize, so the selection is marked for
    /// redraw.
    /// </summary>
    public void ChangeImageSize(Vector2 size)
    {
        imgSize = size;
        _selectionChanged = true;
    }

    /// <summary>
    /// Picks the nearest handle within handleThresholdSqr by comparing squared distances in
    /// relative space. The offset is the click point minus the handle position, so a drag can keep
    /// the grab point. It returns -1 with a zero offset when the list is empty or no handle is
    /// close enough.
    /// </summary>
    public int GetHandle(List<MarkupHandle> spawnedHandles, Vector2 pos, out Vector2 offset)
    {
        offset = default(Vector2);
        float best = Single.MaxValue;
        int index = -1;
        for (int i = 0; i < spawnedHandles.Count; i++)
        {
            MarkupHandle h = spawnedHandles[i];
            Vector2 diff = pos - gui2relative(h.getPosition());
            float sqrMagnitude = diff.sqrMagnitude;
            if (sqrMagnitude < handleThresholdSqr &&
                sqrMagnitude < best)
            {
                best = sqrMagnitude;
                index = i;
                offset = diff;
            }
        }
        return index;
    }

    public virtual void ShowIfRotationHandler(int handleIndx, Vector2 mouseposRelative)
    {}

    public virtual bool IsRotationHandler(int handleIndx)
    {
        return false;
    }

    /// <summary>
    /// Arguments and lengths are in GUI pixels. Tick lines are respawned only when their count no
    /// longer matches 360 / snapAngle. Tick i sits at snapAngle * i degrees on a circle of radius
    /// 130, and ticks on 45-degree multiples are 40 pixels long instead of 20. The drag line and
    /// handle are spawned on first use and then moved to the mouse on every call.
    /// </summary>
    protected void DrawRotationHelper(Vector2 centerPosGui, Vector2 mousePosGui)
    {
        float radius = 130f;
        float len1 = 20f;
        float len2 = 40f;

        int partsCnt = 360 / snapAngle;
        int snapPartsCnt = 45 / snapAngle;

        if (rotationGizmoLines.Count != partsCnt)
        {
            ClearRotationHelper();

            for (int i = 0; i < partsCnt; i++)
            {
                var line = linePrefab.Spawn(containerTransform);
                rotationGizmoLines.Add(line);
            }

            refreshRect = true;
        }

        for (int i = 0; i < partsCnt; i++)
        {
            var line = rotationGizmoLines[i];
            float angle = snapAngle * i * Mathf.Deg2Rad;
            float len = i % snapPartsCnt == 0 ? len2 : len1;
            var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            SetLinePosition(line, centerPosGui + dir * radius, centerPosGui + dir * (radius + len));
        }

        if (mouseRotationDragLine == null)
        {
            mouseRotationDragLine = linePrefab.Spawn(containerTransform);
        }

        if (mouseRotationDragHandle == null)
        {
            mouseRotationDragHandle = handlePrefab.Spawn(containerTransform);
        }

        mouseRotationDragHandle.setPosition(mousePosGui);
        SetLinePosition(mouseRotationDragLine, centerPosGui, mousePosGui);
    }

    /// <summary>
    /// Recycles every helper panel and sets the references to null, so the next DrawRotationHelper
    /// spawns them again.
    /// </summary>
    protected void ClearRotationHelper()
    {
        rotationGizmoLines.ForEach((ln) => { ln.Recycle(); });
        rotationGizmoLines.Clear();

        if (mouseRotationDragHandle != null)
        {
            mouseRotationDragHandle.Recycle();
            mouseRotationDragHandle = null;
        }

        RecycleLine(ref mouseRotationDragLine);
    }

    protected void RecycleLines(List<iGUIPanel> lines)
    {
        foreach (var line in lines)
        {
            line.Recycle();
        }

        lines.Clear();
    }

    protected void RecycleLine(ref iGUIPanel line)
    {
        if (line != null)
        {
            line.Recycle();
            line = null;
        }
    }

    /// <summary>
    /// Does nothing when edge and line counts differ, so callers must spawn exactly one line per
    /// edge first.
    /// </summary>
    protected void PositionLines(Edge[] edges, List<iGUIPanel> lines)
    {
        if (edges.Length != lines.Count)
            return;
        for (int i = 0; i < edges.Length; i++)
        {
            Edge e = edges[i];
            SetLinePosition(lines[i], relative2gui(e.p1), relative2gui(e.p2));
        }
    }

    /// <summary>
    /// Flips y against image height and divides both axes by image width, so x runs 0..1 and y runs
    /// 0..height/width. Example with image (800, 600): GUI (400, 150) becomes y = 450 and then
    /// (0.5, 0.5625).
    /// </summary>
    protected Vector2 gui2relative(Vector2 gui)
    {
        gui.y = imgSize.y - gui.y;
        gui = gui / imgSize.x;

        return gui;
    }

    /// <summary>
    /// Inverse of gui2relative, rounded up to whole pixels. Example with image (800, 600): (0.5,
    /// 0.5625) becomes (400, 450) and then (400, 150). Values within 2 pixels of zero snap to 0.
    /// </summary>
    protected Vector2 relative2gui(Vector2 relative)
    {
        Vector2 gui = relative * imgSize.x;
        gui.y = imgSize.y - gui.y;
        gui.x = Mathf.Ceil(gui.x);
        gui.y = Mathf.Ceil(gui.y);
        if (gui.x >= -2f && gui.x <= 2f) gui.x = 0;
        if (gui.y >= -2f && gui.y <= 2f) gui.y = 0;
        return gui;
    }

    /// <summary>
    /// Same scaling and rounding as relative2gui but with no y flip, because a size has no origin.
    /// </summary>
    protected Vector2 relative2guiSize(Vector2 relativeSize)
    {
        Vector2 gui = relativeSize * imgSize.x;
        gui.x = Mathf.Ceil(gui.x);
        gui.y = Mathf.Ceil(gui.y);

        if (gui.x >= -2f && gui.x <= 2f)
            gui.x = 0;
        if (gui.y >= -2f && gui.y <= 2f)
            gui.y = 0;

        return gui;
    }

    public virtual IInspector CallInspector(MarkupManager manager)
    {
        return null;
    }

    public abstract void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data);

    /// <summary>
    /// The panel is placed at the end point and turned 180 degrees past the direction from start to
    /// end, so it reaches back toward the start. Its width is the segment length but at least twice
    /// the left border. The diff is taken before the end point snaps to zero, so the length uses
    /// the unsnapped end.
    /// </summary>
    public static void SetLinePosition(iGUIPanel line, Vector2 start, Vector2 end)
    {
        var diff = end - start;

        if (end.x >= -2f && end.x <= 2f) end.x = 0f;
        if (end.y >= -2f && end.y <= 2f) end.y = 0f;
        line.setPosition(new Vector2(end.x, end.y));
        line.style.fixedWidth = Math.Max(diff.magnitude, (float)(line.style.border.left * 2));
        line.rotation = 180 + Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg;
    }

    public const float maxArrowSize = 5f;
    public const float minArrowSize = 0.1f;
    const float ValuesRange = 100f;

    /// <summary>
    /// 0.2 points in relative units, with a range of 100 times that. With widthPoints = 1000: min
    /// 0.0002, max 0.02, and thiknessToInt = 5000.
    /// </summary>
    public float minThickness { get { return 0.2f / widthPoints; } }
    public float maxThickness { get { return ValuesRange * minThickness; } }
    public float thiknessToInt { get { return 1f / minThickness; } }

    /// <summary>
    /// Grows by a proportion of the current value: 0.002 with speed 0.5 over time 0.2 gives 0.002 +
    /// 0.0002 = 0.0022. The result is not clamped here; the arrow and text versions below work the
    /// same way.
    /// </summary>
    public static float ChangeThickness(float curThickness, float speed, float time)
    {
        return curThickness + curThickness * speed * time;
    }

    public static float ChangeArrowSize(float curSize, float speed, float time)
    {
        return curSize + curSize * speed * time;
    }

    /// <summary>
    /// One point in relative units, with the same 100x range; textSizeToInt converts a relative
    /// size back to points.
    /// </summary>
    public float minTextSize { get { return 1f / widthPoints; } }
    public float maxTextSize { get { return ValuesRange * minTextSize; } }
    public float textSizeToInt { get { return 1f / minTextSize; } }

    public float ChangeTextSize(float curSize, float speed, float time)
    {
        return curSize + curSize * speed * time;
    }
}
