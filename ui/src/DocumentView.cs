/*
 * Holds the view state for one page of a vector document (zoom, pan offset, page and rotation) and
 * hands loading, rendering, hit tracing and selection to VectorDocumentProcessor.Instance. The
 * constructor calls Init, which asks the processor to open the document; the processor's callback
 * goes to SetDocument, which stores the data and fires OnOpened. The constructor's OnOpened
 * handler applies the initial page, zoom and offset only at that point, because the Page setter
 * ignores values until documentDesc is set. Each state change raises renderInvalidated, and
 * RenderDocumentView sends a render request only while that flag is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DocumentView
{
    /// <summary>
    /// Set once a render has been sent to the processor and cleared again by Open; WaitForRendered
    /// polls it.
    /// </summary>
    bool renderFirstFrameQueued = false;
    float zoom_;
    private Vector2 position_;
    private int page_;

    /// <summary>
    /// Only its parity is read here (odd values swap Extents); the full value is passed to the
    /// processor on render.
    /// </summary>
    private int rotation = 0;

    /// <summary>
    /// Dirty flag raised by zoom, position, page, rotation, selection and document changes;
    /// RenderDocumentView consumes it.
    /// </summary>
    private bool renderInvalidated = false;

    /// <summary>
    /// Set only by InvalidateRender and passed to the processor with the next render, then cleared.
    /// </summary>
    private bool forceRedrawFullView = false;

    /// <summary>
    /// Stays null until the processor's open callback delivers data, and becomes null again on
    /// Close; IsValid, TotalPages, Extents, the Page setter and rendering all depend on it.
    /// </summary>
    private VectorDocumentData documentDesc = null;

    /// <summary>
    /// Called from SetDocument whether or not loading succeeded.
    /// </summary>
    private Action<DocumentView> OnOpened;

    private float minZoom = defaultMinZoom;   // zoom out limit for navigation
    private float maxZoom = defaultMaxZoom;    // zoom in limit for navigation

    private const float defaultMaxZoom = 50f;
    private const float defaultMinZoom = 0.25f;

    /// <summary>
    /// 	Fired when the view position or zoom got changed.
    /// </summary>
    public System.Action OnPositionChanged;

    /// <summary>
    /// 	Creates new document view instance
    ///     <para />
    ///     <para>Parameters:</para>
    ///     <list type="bullet">
    ///         <item><b>path</b> - Relative (<b>w.r.t project root</b>) or absolute fully-qualified path to document with vectors</item>
    ///         <item><b>pageIdx</b> - Index of page to open with this document view</item>
    ///         <item><b>zoom</b> - Initial view zoom factor</item>
    ///         <item><b>offset</b> - Initial view offset within document</item>
    ///         <item><b>rotation</b> - Initial view rotation (odd values swap the page extents)</item>
    ///     </list>
    /// </summary>
    public DocumentView(string path, int pageIdx, float zoom, Vector2 offset, int rotation, Action<bool> onOpened = null)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path", "Parameter should not be null");
        }


        maxZoom = defaultMaxZoom;
        Init(path, pageIdx, rotation,
            (DocumentView docView) =>
            {
                if (IsValid)
                {
                    // Page has to be set before the zoom limit is read below, because Extents
                    // looks up the current page.
                    Page = pageIdx;
                    Zoom = zoom;
                    Position = offset;

                    // Raises the zoom-in limit for tall pages: if Extents.y is 1200, 1200 / 12 =
                    // 100 exceeds 50, so maxZoom becomes 100; shorter pages keep the default.
                    float maxNormalDRyZoom = Extents.y / 12.0f;
                    if (maxNormalDRyZoom > maxZoom)
                    {
                        maxZoom = Extents.y / 12.0f;
                    }
                }
                if (onOpened != null)
                {
                    // Receives false when the open callback delivered no document data.
                    onOpened(IsValid);
                }
            });
    }

    //returns relative path with document
    public string DocumentPath
    {
        get; private set;
    }

    //isDocumentView instance valid? (document got loaded successfully)
    public bool IsValid
    {
        get { return documentDesc != null; }
    }

    //total number of pages in the doc
    public int TotalPages
    {
        get
        {
            if (documentDesc == null) return 0;

            return documentDesc.pagesCount;
        }
    }

    //Current page zoom
    public float Zoom
    {
        set
        {
            // Near-equal values are dropped so no redraw or OnPositionChanged fires for no change.
            if (Mathf.Approximately(value, zoom_))
                return;
            zoom_ = value;
            renderInvalidated = true;
            if (OnPositionChanged != null) OnPositionChanged();
        }
        get
        {
            return zoom_;
        }
    }

    //gets maximum viewing area for given viewport
    public Vector2 InitialSize(Vector2 viewport)
    {
        Vector2 size = Vector2.one;
        // Returns the viewport itself before the page is loaded or when the page is not found.
        if (Extents.x == 0 || Extents.y == 0)
        {
            return viewport;
        }
        float rat = Extents.x / Extents.y;
        // Fits the page into the viewport at its aspect ratio: extents 200x100 (ratio 2) in an
        // 800x600 viewport (ratio 1.33) is bounded by width, giving 800x400.
        if (rat > viewport.x / viewport.y)
        {
            size.x = viewport.x;
            size.y = viewport.x / rat;
        }
        else
        {
            size.y = viewport.y;
            size.x = viewport.y * rat;
        }
        return size;
    }

    public Rect CurrentSheetRect(Vector2 viewport)
    {
        Vector2 pageExtents = InitialSize(viewport) * Zoom;
        // Centres the zoomed page in the viewport, then shifts it by Position, which is in
        // viewport units.
        Vector2 pageOffset = viewport / 2 + Position - pageExtents / 2;

        return new Rect(pageOffset, pageExtents);
    }

    public Rect GetCurrentViewUV()
    {
        Vector2 initialSize = InitialSize(new Vector2(aux.UnityHelpers.ui3ScreenWidth, aux.UnityHelpers.ui3ScreenHeight));

        // Position is divided by Zoom to get unzoomed page units; x is negated and y is not, so a
        // positive x offset moves the UV window left while y moves it up.
        Vector2 viewPos = initialSize * 0.5f + new Vector2(-Position.x, Position.y) / Zoom;
        viewPos.x = viewPos.x / initialSize.x;
        viewPos.y = viewPos.y / initialSize.y;

        // At zoom 1 the screen spans the fitted page exactly on at least one axis, so that UV
        // extent is 1; higher zoom shrinks the window proportionally.
        Vector2 viewSize = new Vector2(aux.UnityHelpers.ui3ScreenWidth / initialSize.x, aux.UnityHelpers.ui3ScreenHeight / initialSize.y) / Zoom;

        return new Rect(viewPos - viewSize * 0.5f, viewSize);
    }

    public float GetPointsWidth()
    {
        // Before the page extents are known this logs an error and returns 0.75 of the width
        // fitted to the screen.
        if(Extents.x == 0 || Extents.y == 0)
        {
            UnityEngine.Debug.LogError("requesting sheet real size before it is loaded");
            Vector2 initialSize = InitialSize(new Vector2(aux.UnityHelpers.ui3ScreenWidth, aux.UnityHelpers.ui3ScreenHeight));
            return initialSize.x * 0.75f;
        }
        return Extents.x;
    }

    public int Page
    {
        get
        {
            return page_;
        }
        private set
        {
            // Values that are out of range, equal to the current page, or set before loading are
            // ignored silently.
            if (documentDesc == null) return;
            if (value == page_) return;
            if (value < 0) return;
            if (value >= documentDesc.pagesCount) return;

            page_ = value;

            renderInvalidated = true;
        }
    }

    //Sets delta to current position
    public Vector2 DeltaPosition
    {
        set
        {
            // Goes through the Position setter, so the tolerance check, invalidation and event all
            // apply.
            Position += value;
        }
    }

    //Sets current position
    public Vector2 Position
    {
        get
        {
            return position_;
        }
        set
        {
            if (Mathf.Approximately(value.x, position_.x) && Mathf.Approximately(value.y, position_.y)) return;

            position_ = value;

            renderInvalidated = true;
            if (OnPositionChanged != null) OnPositionChanged();
        }
    }

    public Vector2 Extents
    {
        get
        {
            if (documentDesc == null)
                return Vector2.zero;

            // Matches on pageIdx rather than list position; a page with no entry gives zero
            // extents.
            var desc = documentDesc.pagesDesc.Find(p => p.pageIdx == page_);

            if (desc == null)
                return Vector2.zero;

            if ((rotation & 1) == 1)
            {
                return new Vector2(desc.extents.y, desc.extents.x);
            }
            return desc.extents;
        }
    }

    //Accesses given zoom delta from center of view,
    //inputOffset is position relatively to view center of the coordinate around which we are zooming
    public void ChangeZoom(float dzoom, Vector2 inputOffset)
    {
        // The requested factor is first clamped via the resulting zoom and then recomputed as the
        // ratio actually applied: Zoom 40 with dzoom 2 targets 80, clamps to 50, so dzoom becomes
        // 1.25.
        float position = Zoom * dzoom;
        position = Mathf.Clamp(position, minZoom, maxZoom);
        dzoom = position / Zoom;

        Vector2 delta;
        // Shifts Position so the point at inputOffset stays put: with Position 0, inputOffset.x
        // 100 and dzoom 2, delta.x = 100 * (1 - 2) = -100.
        delta.x = (inputOffset.x - Position.x) * (1 - dzoom);
        delta.y = (inputOffset.y - Position.y) * (1 - dzoom);
        // Zoom and Position are set separately, so OnPositionChanged can fire twice for one call.
        Zoom *= dzoom;
        Position += delta;
    }

    public bool IsReady()
    {
        return VectorDocumentProcessor.Instance.IsDocumentParsed(DocumentPath);
    }

    void SetDocument(VectorDocumentData _docDesc)
    {
        if (_docDesc != null)
        {
            // A null result leaves any earlier document and flags untouched.
            documentDesc = _docDesc;
            renderInvalidated = true;
            forceRedrawFullView = false;
        }

        if (OnOpened != null)
        {
            OnOpened(this);
        }
    }

    public void Open(int pageIdx, Action<bool> onOpened = null)
    {
        // The processor gets the page the setter accepted; an invalid index leaves the current
        // page in place.
        Page = pageIdx;

        VectorDocumentProcessor.Instance.AsyncOpenPage(DocumentPath, Page, onOpened);

        // Reset so WaitForRendered waits for the next render request.
        renderFirstFrameQueued = false;
    }

    void Init(string path, int pageIndex, int rotation, Action<DocumentView> onOpened)
    {
        DocumentPath = path;
        this.rotation = rotation;
        OnOpened = onOpened;

        VectorDocumentProcessor.Instance.AsyncOpenDocument(path, pageIndex, this,
        (VectorDocumentData docDesc) =>
        {
            SetDocument(docDesc);
        });
    }

    public void SetRotation(int rotation)
    {
        this.rotation = rotation;
        renderInvalidated = true;
    }

    public void Close()
    {
        // After the first call DocumentPath is null, so repeated calls do nothing.
        if (DocumentPath != null)
        {
            VectorDocumentProcessor.Instance.AsyncCloseDocument(DocumentPath, this);
            DocumentPath = null;
            documentDesc = null;
        }
    }

    public void InvalidateRender()
    {
        renderInvalidated = true;
        forceRedrawFullView = true;
    }

    public void RenderDocumentView(Texture texture, bool renderMarkupsWithDocuments, bool flip)
    {
        // Without changes since the last request, or before loading, no render is sent.
        if (!renderInvalidated || documentDesc == null)
            return;
		
		VectorDocumentProcessor.Instance.AsyncRenderDocument(DocumentPath, Page, Position, Zoom, rotation, texture, this, renderMarkupsWithDocuments, flip, forceRedrawFullView);
		
        // Cleared after sending, so later frames skip rendering until something invalidates again.
        forceRedrawFullView = false;
        renderInvalidated = false;
        renderFirstFrameQueued = true;
    }

    public IEnumerator WaitForRendered()
    {
        // Checks once per frame end until a render has been sent, then waits on the processor's
        // own completion.
        while (!renderFirstFrameQueued)
            yield return new WaitForEndOfFrame();
        yield return VectorDocumentProcessor.Instance.WaitForDocRendered();
    }

    public string TraceDocumentView(Vector2 pos)
    {
        // Returns null until the processor reports that the document is parsed.
        if (!IsReady())
            return null;

        return VectorDocumentProcessor.Instance.TraceDocument(DocumentPath, page_, pos);
    }

    public void ChangeObjectSelection(List<KeyValuePair<string, bool>> selection)
    {
        VectorDocumentProcessor.Instance.AsyncChangeSelection(DocumentPath, selection);
        // Marked dirty so the next render shows the new selection.
        renderInvalidated = true;
    }

    public void GetObjectDesc(string id)
    {
        VectorDocumentProcessor.Instance.GetObjectDesc(DocumentPath, id);
    }

    public void GetOtherData()
    {
    }
}
