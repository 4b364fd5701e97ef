/*
 * Shows a 2D sheet, either a raster tiled image or a page of a vector document, as a grid of
 * textured quads placed in the 3D scene on a viewport's plane, and lets the user drag two pins to
 * move, rotate and scale it. SetSheet requests the sheet content and then opens it; for vector
 * pages it first builds a mip pyramid of tile ids with no pixel data. OpenSheet then fills per-mip
 * tile grids, each tile linked to up to four tiles of the next finer mip. Coroutines started in
 * Awake run for the component's lifetime: LoadUnload picks a detail level per tile from the camera
 * and loads or frees textures within a memory budget, UpdateTilesOffset separates mips in depth,
 * and DeferredActionsExecute runs render completions at end of frame. Clear tears down every tile
 * and its state, and SetSheet calls it before a different sheet is opened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using vim;
using aux;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Per-tile state lives in tilesData and tilesByZoom and per-mip state in zoom2sheetParams; all
/// three are rebuilt by OpenSheet and emptied by Clear.
/// </summary>
public class SceneSheet : MonoBehaviour
{
    /// <summary>
    /// Resolved through aux.Singleton, so callers reach the scene's one component without holding a
    /// reference.
    /// </summary>
    public static SceneSheet Instance { get { return aux.Singleton<SceneSheet>.Instance; } }
    /// <summary>
    /// Set only by OpenSheet. Clear does not reset it, so IsActive also checks whether the tile
    /// container is active.
    /// </summary>
    public ralveto.Project.Sheet currentSheetDoc { get; private set;}
    /// <summary>
    /// Null-safe path to the sheet model; its guid is the key under which tile textures are cached.
    /// </summary>
    public SSheet currentSSheet { get { return currentSheetDoc == null ? null : currentSheetDoc.sheet;}}
    public SViewPort sheetPort { get; private set;}

    /// <summary>
    /// Mip 0 is the finest level and the last mip the coarsest. It is non-null whenever the
    /// container is active, because OpenSheet sets it before activation and Clear deactivates the
    /// container before closing it.
    /// </summary>
    TiledImage tiledImageDescriptor;
    GameObject tilesContainer;
    Transform sheetTransform;
    Transform cameraTransform;

    /// <summary>
    /// The four sizes are in texture pixels and set by OpenSheet from the descriptor. With tileSize
    /// 256 and borderSize 1: uniqueImgSize 254, border 2, sizeAborder 256 (the pitch between
    /// tiles), fullSize 258 (the divisor for UVs). With borderSize 0 all four are 256, except
    /// border, which is 0.
    /// </summary>
    float border;
    float sizeAborder;
    float fullSize;
    float uniqueImgSize;

    /// <summary>
    /// Raised with the sheet UUID, port id and sheet position after a sheet opens, and with (null,
    /// null, zero) from Clear.
    /// </summary>
    public event System.Action<string, string, Vector3> sheetChanged;
    /// <summary>
    /// Raised by MoveSheet with the new world position of the sheet container.
    /// </summary>
    public event System.Action<Vector3> positionChanged;

    private void Awake()
    {
        // The layer index is turned into the raycast mask that GetSheetManipulator uses to hit pin
        // spheres.
        layerSectionCut = LayerMask.NameToLayer("sectionCut");
        cameraTransform = UnityHelpers.Camera3d.transform;
        tilesContainer = new GameObject("sheet tiles container");
        // The container stays inactive until OpenSheet; the coroutines test activeSelf and only
        // idle while it is off.
        tilesContainer.SetActive(false);
        sheetTransform = tilesContainer.transform;
        // Each of these coroutines loops forever, so they run for as long as this component is
        // enabled.
        StartCoroutine(UpdateTilesOffset());
        StartCoroutine(LoadUnload());
        StartCoroutine(DeferredActionsExecute());
        // Subscribing to project changes lets a deleted or removed sheet clear itself from the
        // scene.
        aux.Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
        aux.Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;
    }

    public bool IsActive()
    {
        // True only after OpenSheet has completed and before the next Clear.
        return tilesContainer.activeSelf && currentSheetDoc != null && sheetPort != null;
    }

    public Transform GetSheetContainer()
    {
        return sheetTransform;
    }

    /// <summary>
    /// Takes a document reference held by this component, which is later released by
    /// UnuseDocumentLink with the same path.
    /// </summary>
    public void UseDocumentLink(string sheetPath)
    {
        VectorDocumentProcessor.Instance.UseDocument(sheetPath, this);
    }

    /// <summary>
    /// Releases one reference on the document through an asynchronous close with this component as
    /// owner.
    /// </summary>
    public void UnuseDocumentLink(string sheetPath)
    {
        VectorDocumentProcessor.Instance.AsyncCloseDocument(sheetPath, this);
    }

    public void Clear()
    {
        // Pending texture requests are dropped first, so no queued load targets a tile that is
        // about to be removed.
        aux.Singleton<TilesTextureCache>.Instance.ClearTextureQueue();

        // Only a vector sheet has an open document to close; a raster sheet holds no document
        // reference.
        if (currentSheetDoc != null && currentSheetDoc.IsVector() && !string.IsNullOrEmpty(sheetName))
        {
            VectorDocumentProcessor.Instance.AsyncCloseDocument(sheetName, this);
        }
        sheetName = null;

        if (pivotPoint1 != null)
        {
            pivotPoint1.gameObject.SetActive(false);
        }
        if (pivotPoint2 != null)
        {
            pivotPoint2.gameObject.SetActive(false);
        }

        // The offset along the normal is tied to the old transform and has no meaning for the next
        // sheet.
        sectionDist = 0;

        foreach (TileParams t in tilesData)
        {
            // The deleted flag is set before removal so that late texture or render callbacks for
            // this tile return early instead of recreating or showing it.
            t.deleted = true;
            RemoveTile(t);
        }
        // tilesByZoom is nulled and the two lists are emptied only after the loop, because
        // RemoveTile still reads each tile's mip entry in zoom2sheetParams. OpenSheet only appends
        // to zoom2sheetParams, so leftover entries would shift every mip index.
        tilesByZoom = null;
        tilesData.Clear();
        zoom2sheetParams.Clear();
        tilesContainer.SetActive(false);
        // RepositionSheet multiplies the scale, so it is reset to one for the next sheet.
        sheetTransform.localScale = Vector3.one;

        if (tiledImageDescriptor != null)
        {
            tiledImageDescriptor.Close();
            tiledImageDescriptor = null;
        }
        currentTilesToAcquire = 0;
        if (sheetChanged != null)
            sheetChanged(null, null, Vector3.zero);
        dragging = false;
        // OpenSheet turns HDR off while a sheet is shown; turning it back on here restores the
        // setting.
        aux.Singleton<SettingsService>.Instance.CurrentSettings.HDRAllowed = true;
    }

    /// <summary>
    /// Pins appear at once only if a sheet is showing; otherwise OpenSheet creates them when the
    /// next sheet opens while the mode is on.
    /// </summary>
    public void ToggleSheetRepositionMode(bool value)
    {
        if (allowRepositionSheet == value)
        {
            return;
        }

        allowRepositionSheet = value;

        if (allowRepositionSheet && IsActive())
        {
            CreatePivotPointsForSheetReposition();
        }
        if (!allowRepositionSheet)
        {
            if (pivotPoint1 != null)
            {
                pivotPoint1.gameObject.SetActive(false);
            }
            if (pivotPoint2 != null)
            {
                pivotPoint2.gameObject.SetActive(false);
            }
        }
    }

    public void PositionSheet(Vector3 pos)
    {
        if (IsActive())
        {
            MoveSheet2Position(pos);
        }
    }

    /// <summary>
    /// The sheet and both pins move by the same delta. Only the part of the delta along the sheet
    /// normal goes into sectionDist: with forward (0,0,1), a delta of (3,0,5) adds 5, and a
    /// sideways delta adds 0.
    /// </summary>
    public void MoveSheet(Vector3 delta)
    {
        sheetTransform.position += delta;
        if (pivotPoint1 != null)
        {
            pivotPoint1.position += delta;
        }
        if (pivotPoint2 != null)
        {
            pivotPoint2.position += delta;
        }
        sectionDist += Vector3.Dot(delta, sheetTransform.forward);
        SendPositionChanged();
    }

    /// <summary>
    /// Moves the sheet only along its normal until its plane passes through pos, so the in-plane
    /// part of pos is ignored. For a plane through the origin with normal +z, pos (3,4,10) gives
    /// dist 10 and a delta of (0,0,10).
    /// </summary>
    private void MoveSheet2Position(Vector3 pos)
    {
        Plane p = GetPlane();
        float dist = p.GetDistanceToPoint(pos);
        if (dist != 0)
        {
            Vector3 deltatrans = dist * sheetTransform.forward;
            MoveSheet(deltatrans);
        }
    }

    /// <summary>
    /// A null UUID clears the sheet. The same sheet and port only slides to pos. An unknown sheet
    /// or port id is ignored and the current display stays.
    /// </summary>
    public void SetSheetFromCameraShare(string sheetUUID, string portID, Vector3 pos)
    {
        if (sheetUUID == null)
        {
            Clear();
            return;
        }

        if (IsActive() && currentSheetDoc.UUID == sheetUUID && sheetPort.Id == portID)
        {
            MoveSheet2Position(pos);
            return;
        }

        ralveto.Project.Sheet sheet = SheetsHelper.GetSheetDocByUUID(sheetUUID);
        if (sheet != null)
        {
            SViewPort port = sheet.sheet.viewPorts.Find(p => p.Id == portID);
            if (port != null)
            {
                SetSheet(sheet, port, pos);
            }
        }
    }

    /// <summary>
    /// Without an explicit position, the sheet is placed at the origin of the viewport matrix.
    /// </summary>
    public void SetSheet(ralveto.Project.Sheet sheetDoc, SViewPort port, bool lookAtSheet = false, bool useDocumentLink = false)
    {
        Matrix4x4 m = SheetsHelper.GetViewportMatrix(sheetDoc, port);
        SetSheet(sheetDoc, port, m.MultiplyPoint(Vector3.zero), lookAtSheet, useDocumentLink);
    }

    /// <summary>
    /// The ids are recorded as the latest request before any asynchronous step. Each callback
    /// compares its own captured ids with these, so a response that arrives after a newer SetSheet
    /// call is dropped. The path is: content request, then download, then openSheet, which opens
    /// raster images at once and vector pages asynchronously through loadVectorSheet.
    /// </summary>
    public void SetSheet(ralveto.Project.Sheet sheetDoc, SViewPort port, Vector3 pos, bool lookAtSheet = false, bool useDocumentLink = false)
    {
        string requestedSheetUUID = sheetDoc.UUID;
        string requestedPortId = port.Id;
        lastRequestedSheetUUID = requestedSheetUUID;
        lastRequestedPortId = requestedPortId;
        Action<string> openSheet = sheetPath =>
            {
                if (!sheetDoc.IsVector())
                {
                    // The same sheet guid with the same port keeps the existing tiles and only
                    // moves them, so the texture cache is not thrown away.
                    bool sameSheet = currentSSheet != null && currentSSheet.guid == sheetDoc.sheet.guid;

                    if (IsActive())
                    {
                        if (sameSheet && sheetPort.Id == port.Id)
                        {
                            MoveSheet2Position(pos);
                            if (lookAtSheet)
                            {
                                LookAtSheet();
                            }
                            return;
                        }
                    }

                    // The old sheet is cleared before opening the image. If the open returns null,
                    // nothing is shown.
                    Clear();
                    TiledImage sheetImg = MiscFilesAPI.Instance.OpenTiledImage(sheetPath);
                    if (sheetImg == null)
                    {
                        return;
                    }

                    OpenSheet(sheetPath, sheetDoc, port, sheetImg, pos, null, lookAtSheet);
                } 
                else 
                {
                    // When a different vector path is requested, UnuseDocumentLink is called for
                    // the path of the vector document currently shown.
                    if (sheetName != sheetPath && currentSheetDoc != null && currentSheetDoc.IsVector() && !string.IsNullOrEmpty(sheetName))
                    {
                        UnuseDocumentLink(sheetName);
                    }

                    Debug.Log("SceneSheet: before load new sheet");
                    Action<VectorDocumentData> loadVectorSheet = docDesc =>
                    {
                        // A link the caller took with UseDocumentLink is released once the open
                        // completes, whichever branch follows.
                        if (useDocumentLink)
                            UnuseDocumentLink(sheetPath);

                        // The request can be superseded while the document opens, so staleness is
                        // checked again and the just-opened reference is released.
                        if (requestedSheetUUID != lastRequestedSheetUUID || requestedPortId != lastRequestedPortId)
                        {
                            UnuseDocumentLink(sheetPath);
                            Debug.Log("SceneSheet: sheet loaded too late 2");
                            return;
                        }

                        Debug.Log("SceneSheet: after load new sheet");

                        bool sameSheet = currentSSheet != null && currentSSheet.guid == sheetDoc.sheet.guid;
                        
                        if (IsActive()) 
                        {
                            if (sameSheet && sheetPort.Id == port.Id)
                            {
                                // The sheet is already shown, so the reference from this open is
                                // released and the existing tiles are only moved.
                                UnuseDocumentLink(sheetPath);
                                MoveSheet2Position(pos);
                                if (lookAtSheet)
                                {
                                    LookAtSheet();
                                }
                                return;
                            }
                        }

                        Clear();

                        // Picks the descriptor of the sheet's page; its extent sets the pixel size
                        // of the generated pyramid.
                        VectorDocumentPageDesc pageDesc = docDesc.pagesDesc.Find(p => p.pageIdx == sheetDoc.PageNumber);
                        TiledImage sheetImg = GenerateMipmapDataForVectorImage(pageDesc, sheetDoc, port);

                        OpenSheet(sheetPath, sheetDoc, port, sheetImg, pos, pageDesc, lookAtSheet);
                    };
                    VectorDocumentProcessor.Instance.AsyncOpenDocument(sheetPath, sheetDoc.PageNumber, this, loadVectorSheet);
                }
            };

        // Runs when the revision-control content request finishes, with the local path of the
        // content.
        Action<amazon.lib.ResultInfo, string> download = (result, sheetPath) =>
            {
                if (requestedSheetUUID != lastRequestedSheetUUID || requestedPortId != lastRequestedPortId)
                {
                    // For a stale response, only a link taken by the caller is released; no
                    // document was opened on this path yet.
                    if (useDocumentLink)
                        UnuseDocumentLink(sheetPath);
                    Debug.Log("SceneSheet: sheet loaded too late");
                    return;
                }

                if (result.res == amazon.lib.Result.SUCCESS)
                {
                    openSheet(sheetPath);
                }
                else
                {
                    // A failed download is reported through the trace with a user-facing message,
                    // and the scene is left unchanged.
                    aux.Trace.Error(aux.UserText.ErrorOnDocumentOpen);
                }
            };

        amazon.lib.RevisionControl.Prj4_RequestContent(
               sheetDoc.Body, ralveto.Project.ContentSubtype.CONTENT_2D, download, null, -1, 1);
    }

    /// <summary>
    /// Builds a TiledImage that holds only tile ids of the form "mip row col" and no pixels; the
    /// texture cache uses each id as a key and the tiles are rendered on demand by UseVectorImage.
    /// With pixelsPerMm = 240/72 ≈ 3.33, a 210×297 extent over the full port gives 700×990 pixels,
    /// which is 3×4 = 12 tiles of 256 pixels and so a single mip.
    /// </summary>
    TiledImage GenerateMipmapDataForVectorImage (VectorDocumentPageDesc pageDesc, ralveto.Project.Sheet sheetDoc, SViewPort port)
    {
        Vector2 pageReal = SheetsHelper.GetRotatedExtent(pageDesc, sheetDoc);
        SSheet sheet = sheetDoc.sheet;
        Rect rect = SheetsHelper.GetPortRect(sheet, port);

        float pixelsPerMm = dpiForVectorSheets / 72f;

        int width = (int)(pageReal.x * rect.width * pixelsPerMm);
        int height = (int)(pageReal.y * rect.height * pixelsPerMm);

        int tileSize = vectorSheetTileSizeInPixels;

        // Integer ceiling division, so a partial tile at the edge still gets a slot: (990 + 255) /
        // 256 = 4.
        int tilesY = (height + tileSize - 1) / tileSize;
        int tilesX = (width + tileSize - 1) / tileSize;

        int newTilesY = tilesY;
        int newTilesX = tilesX;

        int numMips = 1;
        // Mips are added until the coarsest one has at most 16 tiles. For example, 10×10 tiles
        // become 5×5, then 3×3, which gives numMips 3.
        while (newTilesY * newTilesX > 16)
        {
            ++numMips;
            newTilesY = (newTilesY + 1)/2;
            newTilesX = (newTilesX + 1)/2;
        }
            
        TiledImage img = new TiledImage();

        img.tileSize = tileSize;
        // With no border, tiles abut directly and the pitch equals tileSize.
        img.borderSize = 0;
        img.width = width;
        img.height = height;
        img.mip = new List<TiledImage.Mip>();

        int tilesYInMip = tilesY;
        int tilesXInMip = tilesX;
        for (int i = 0; i < numMips; ++i)
        {
            TiledImage.Mip mip = new TiledImage.Mip();
            mip.row = new List<TiledImage.Row>();

            for (int j = 0; j < tilesYInMip; ++j)
            {
                TiledImage.Row row = new TiledImage.Row();
                row.tileId = new List<string>();

                for (int k = 0; k < tilesXInMip; ++k)
                {
                    row.tileId.Add(string.Format("{0} {1} {2}", i, j, k));
                }
                mip.row.Add(row);
            }

            img.mip.Add(mip);

            // Halving rounds up exactly as in the counting loop above, so the lists built here
            // agree with numMips.
            tilesYInMip = (tilesYInMip + 1)/2;
            tilesXInMip = (tilesXInMip + 1)/2;
        }

        return img;
    }

    /// <summary>
    /// Only a change that carries the Deleted flag for the currently shown sheet clears it; other
    /// field changes are ignored. FindIndex uses the first matching entry.
    /// </summary>
    void HandleChangedDocuments(List<ralveto.Project.DocumentChange> docChanges)
    {
        if (!IsActive() || docChanges == null || currentSheetDoc == null)
        {
            return;
        }
        int index = docChanges.FindIndex(d => d.doc.UUID == currentSheetDoc.UUID);
        if (index < 0)
        {
            return;
        }
        if ((docChanges[index].fields & ralveto.Project.DocumentChange.Field.Deleted) != 0)
        {
            Clear();
        }
    }
    
    /// <summary>
    /// Clears the scene when the shown sheet is among the removed documents.
    /// </summary>
    void HandleRemovedSheets(List<ralveto.Project.IDocument> docChanges)
    {
        if (!IsActive() || docChanges == null || currentSheetDoc == null)
        {
            return;
        }
        if (docChanges.Exists(d => d.UUID == currentSheetDoc.UUID))
        {
            Clear();
        }
    }

    private void SendPositionChanged()
    {
        if (positionChanged != null)
        {
            positionChanged(sheetTransform.position);
        }
    }

    /// <summary>
    /// Every 0.3 s while a sheet is shown, tiles of all but the coarsest mip are pushed along the
    /// normal by (zoom − lastMip) × offsetZ, with offsetZ = camera-to-plane distance / 1000. For
    /// lastMip 2 and a distance of 2000, offsetZ is 2: mip 0 moves −4, mip 1 moves −2 and mip 2
    /// stays. This separates the mips in depth in proportion to the viewing distance.
    /// </summary>
    IEnumerator UpdateTilesOffset()
    {
        while (true)
        {
            if (tilesContainer.activeSelf)
            {
                int lastMip = tiledImageDescriptor.mip.Count - 1;
                float distToPlane = Vector3.Dot(sheetTransform.forward, sheetTransform.position - cameraTransform.position);
                float offsetZ = distToPlane / 1000.0f; // mm

                if (offsetZ != lastOffsetZ || forceTilesSignUpdate)
                {
                    forceTilesSignUpdate = false;
                    lastOffsetZ = offsetZ;
                    for (int i = 0; i < tilesData.Count; i++)
                    {
                        GameObject g = tilesData[i].sceneObj;
                        if (tilesData[i].zoom < lastMip && g != null)
                        {
                            Vector3 v = g.transform.localPosition;
                            // Local z is zeroed before the world offset is applied, so the offset
                            // replaces the previous one instead of adding to it.
                            g.transform.localPosition = new Vector3(v.x, v.y, 0.0f);
                            g.transform.position = g.transform.position + g.transform.forward * (tilesData[i].zoom - lastMip) * lastOffsetZ;
                        }
                    }

                    if(pivotPoint1 != null && pivotPoint1.gameObject.activeSelf && pivotPoint2 != null && pivotPoint2.gameObject.activeSelf)
                    {
                        // Pins get the offset of mip 0, −lastMip × offsetZ.
                        pivotPoint1.SetOffset(-lastMip * lastOffsetZ);
                        pivotPoint2.SetOffset(-lastMip * lastOffsetZ);
                    }
                }

                yield return new WaitForSeconds(0.3f);
            }
            else
            {
                yield return new WaitForSeconds(1.0f);
            }
        }
    }

    /// <summary>
    /// Sizes the texture budget in tiles at 4 bytes per pixel. A 256 tile is 262144 bytes, so 64
    /// MiB available allows 256 tiles. Memory already used by the tile cache is added back, since
    /// it can be reused. The result is clamped to 4..512, so a negative balance still yields 4.
    /// </summary>
    int CalcTilesCountToAcquire()
    {
        SceneBuilder2 builder = SceneBuilder2.Instance;
        if (builder == null)
        {
            return 0;
        }
        int tileMemSize = tiledImageDescriptor.tileSize * tiledImageDescriptor.tileSize * 4;
        long memAvailable = builder.Strategy_max_mem - builder.Strategy_cur_mem + TilesTextureCache.MemUsed;
        return Math.Max((int)Math.Min(memAvailable / tileMemSize, MaxTilesToAcquire), 4);
    }

    /// <summary>
    /// Only the actions present at the start of a pass run, after waiting for the end of the frame.
    /// Any action added while waiting or running stays in the list for the next pass, because only
    /// the first i entries are removed.
    /// </summary>
    IEnumerator DeferredActionsExecute()
    {
        while (true)
        {
            int i = deferredActions.Count;
            if (i > 0)
            {
                yield return new WaitForEndOfFrame();
                for (int j = 0; j < i; ++j)
                    deferredActions[j]();
                deferredActions.RemoveRange(0, i);
            }
            else
                yield return null;
        }
    }

    /// <summary>
    /// Every 0.3 s, and only when the camera has moved in sheet-local space or an update is forced,
    /// recomputes each tile's visibility and priority and then loads or frees textures. The pass is
    /// skipped while the camera coroutine is running.
    /// </summary>
    IEnumerator LoadUnload()
    {
        while (true)
        {
            if (tilesContainer.activeSelf && currentSSheet != null && SceneBuilder2.Instance != null && 
                !aux.Singleton<AdvancedCamera>.Instance.IsCoroutineRunning())
            {
                Vector3 camPos = sheetTransform.InverseTransformPoint(cameraTransform.position);
                if (camPos != prevCamPos || forceUpdateTiles)
                {
                    forceUpdateTiles = false;
                    prevCamPos = camPos;

                    currentTilesToAcquire = CalcTilesCountToAcquire();

                    // halfFrustumWidth is the distance, in screen pixels, at which half the screen
                    // width spans one pixel per unit. With Width3d 1920 and a horizontal FOV of
                    // 90° it is 960 / tan 45° = 960. The FOV is capped at 90° for this
                    // calculation.
                    float tanFOV = Mathf.Tan(Mathf.Deg2Rad * Math.Min(GetHorizontalFOV(), 90.0f) / 2.0f);
                    int halfWidth = UnityHelpers.Width3d / 2;
                    float halfFrustumWidth =  halfWidth / tanFOV;

                    // The camera's depth relative to the sheet plane, floored at 0.1 to keep later
                    // ratios finite.
                    float camDist = Math.Max(Math.Abs(camPos.z), 0.1f);

                    int maxMip = tiledImageDescriptor.mip.Count;
                    for (int zoom = 0; zoom < maxMip; zoom++)
                    {
                        int rows = tiledImageDescriptor.mip[zoom].row.Count;
                        int cols = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;

                        SheetParams p = zoom2sheetParams[zoom];
                        Vector3 tilesOffset = p.tilesOffset;
                        float pixels2units = p.pixels2units;
                        float oneTileSize = pixels2units * sizeAborder;
                        // halfFrustumAtZoom is the camera distance at which one texel of this mip
                        // covers one screen pixel. With pixels2units 0.5 and 960 it is 480.
                        float halfFrustumAtZoom = pixels2units * halfFrustumWidth;
                        // Serves as priorityZoom: the closer the camera's depth is to this mip's
                        // one-texel-per-pixel distance, the smaller the value and the earlier the
                        // tile sorts.
                        float zoomToCameraDist = Math.Abs(halfFrustumAtZoom - camDist);

                        // The range is computed with the same formulas as in OpenSheet, so row −
                        // upper_row and col − upper_col index the grid built there.
                        int upper_col = Math.Max((int)(p.portRectPixels.xMin / sizeAborder), 0);
                        int upper_row = Math.Max((int)(p.portRectPixels.yMin / sizeAborder), 0);
                        int lower_col = Math.Min(Mathf.CeilToInt(p.portRectPixels.xMax / sizeAborder), cols);
                        int lower_row = Math.Min(Mathf.CeilToInt(p.portRectPixels.yMax / sizeAborder), rows);

                        TileParams[,] zoomTiles = tilesByZoom[zoom];

                        for (int row = upper_row; row < lower_row; row++)
                        {
                            for (int col = upper_col; col < lower_col; col++)
                            {
                                TileParams tileParams = zoomTiles[row - upper_row, col - upper_col];

                                Vector3 tileCenter = new Vector3(oneTileSize * (0.5f + col), oneTileSize * (0.5f + row), 0) + tilesOffset;
                                Vector3 centerTileDelta = camPos - tileCenter;
                                float cameraToCenterDist = Mathf.Max(centerTileDelta.magnitude, 0.1f);
                                // The ratio is the number of screen pixels per texel for this
                                // tile, measured at its center. With 480 and a center distance of
                                // 600 it is 0.8.
                                float center2frustumRatio = halfFrustumAtZoom / cameraToCenterDist;

                                // Priority is 0 for a tile right under the camera and approaches 1
                                // for tiles far off-axis; with camDist 100 and a center distance
                                // of 200 it is 0.5. Lower values sort earlier.
                                tileParams.priority = 1 - camDist / cameraToCenterDist;
                                if (zoom == maxMip - 1)
                                {
                                    // For a basic level of mips, always show a max visible zoom level.
                                    tileParams.Visible = true;
                                    // priorityZoom −1 places coarsest tiles ahead of every other
                                    // visible tile, so the full-sheet fallback loads first.
                                    tileParams.priorityZoom = -1;
                                    continue;
                                }
                                else
                                {
                                    tileParams.priorityZoom = zoomToCameraDist;
                                }
                                //Set visibility flag for child tile.
                                if (tileParams.children != null)
                                {
                                    int childCount = 0;
                                    for (int i = 0; i < 4; i++)
                                    {
                                        if (tileParams.children[i] != null && tileParams.children[i].Visible)
                                        {
                                            childCount++;
                                        }
                                    }
                                    if (childCount > 0)
                                    {
                                        tileParams.Visible = true;
                                        continue;
                                    }
                                }
                                //Determine a level of detail for tile depending on visibility on screen.
                                if ((zoom == maxMip - 1 || 0.5f < center2frustumRatio) && (zoom == 0 || center2frustumRatio < 1.2f))
                                {
                                    tileParams.Visible = true;
                                    continue;
                                }
                                else
                                {
                                    tileParams.Visible = false;
                                }
                            }
                        }
                    }
                    // After sorting, visible tiles come first, then ascending priorityZoom, then
                    // ascending priority (see CompareTo).
                    tilesData.Sort();
                    // The previous pass's queued requests are dropped before the new ordering
                    // issues new ones.
                    aux.Singleton<TilesTextureCache>.Instance.ClearTextureQueue();
                    for (int i = 0; i < tilesData.Count; i++)
                    {
                        // Only the first currentTilesToAcquire sorted tiles may keep or load
                        // textures. Every tile past that count is destroyed, even a visible one;
                        // hidden tiles inside the budget keep their quad and texture.
                        if (i < currentTilesToAcquire)
                        {
                            if (tilesData[i].Visible)
                            {
                                LoadTileImg(tilesData[i]);
                            }
                        }
                        else
                        {
                            RemoveTile(tilesData[i]);
                        }
                    }
                }
            }
            yield return new WaitForSeconds(0.3f);
        }
    }

    /// <summary>
    /// Horizontal FOV = 2·atan(tan(vFOV/2)·aspect). A vertical 60° at 16:9 gives about 91.5°.
    /// </summary>
    private float GetHorizontalFOV()
    {
        float fOVYRad = UnityHelpers.Camera3d.fieldOfView * Mathf.Deg2Rad;
        double fOVX = 2 * Math.Atan(Mathf.Tan(fOVYRad / 2) * UnityHelpers.Camera3d.aspect);
        double fOVXDegree = Mathf.Rad2Deg * fOVX;
        return (float)fOVXDegree;
    }

    /// <summary>
    /// The camera distance is chosen so the port extent fits both FOVs, with a 1.3 margin. A
    /// 1000×700 port at 60°/91.5° needs max(700/tan30°, 1000/tan45.75°)/2 ≈ 606, which becomes
    /// about 788.
    /// </summary>
    void LookAtSheet()
    {
        if (IsActive())
        {
            Vector2 mx, mn;
            SheetsHelper.GetSheetMinMax(sheetPort, out mn, out mx);
            Vector2 scale = mx - mn;

            float fovRad = UnityHelpers.Camera3d.fieldOfView * Mathf.Deg2Rad;

            float hFov = GetHorizontalFOV() * Mathf.Deg2Rad;

            float dist = 0.5f * Mathf.Max(scale.y / Mathf.Tan(fovRad * 0.5f), scale.x / Mathf.Tan(hFov * 0.5f));
            float multiplier = 1.3f;
            dist *= multiplier;

            Vector3 viewdir = SheetsHelper.GetPortViewDir(currentSheetDoc, sheetPort);
            Vector3 upDir = -SheetsHelper.GetPortUp(currentSheetDoc, sheetPort);
            float heightOnScreen = 0.57f;
            // When the view direction is within about 33° of vertical (cos > 0.84), the camera is
            // tilted 30° and aimed at a lower point on the port.
            float cos = Mathf.Abs(Vector3.Dot(viewdir, Vector3.up));
            if (cos > 0.84f)
            {
                Quaternion rot = Quaternion.AngleAxis(30, Vector3.Cross(upDir, viewdir));
                viewdir = rot * viewdir;
                upDir = rot * upDir;
                heightOnScreen = 0.43f;
            }
            // The up vector is flipped if needed so that its y component is never negative.
            if (upDir.y < 0f)
            {
                upDir = -upDir;
            }
    
            // The target point lies at port coordinates (0.5, heightOnScreen); the camera is
            // placed dist back from it along viewdir.
            Vector3 headPos = SheetsHelper.ConvertPortPos2Scene(currentSheetDoc, sheetPort, new Vector2(0.5f, heightOnScreen));

            aux.Singleton<AdvancedCamera>.Instance.FlyCamera(headPos - dist * viewdir, viewdir, upDir, false);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            T AccessArray<T>(T[,] a, int y, int x)
    {
        // A plain element read; indexes outside the grid throw like any array access.
        return a[y, x];
    }

    /// <summary>
    /// Returns early, leaving the container inactive, if the sheet has no outline or the image is
    /// null. If the mip list is null, the descriptor and sheetName have already been stored when it
    /// returns.
    /// </summary>
    private void OpenSheet(string sheetName, ralveto.Project.Sheet sheetDoc, SViewPort port, TiledImage image, Vector3 origPosition, VectorDocumentPageDesc pageDesc, bool lookAtSheet = false)
    {
        if (sheetDoc.sheet == null || sheetDoc.sheet.outline == null)
        {
            return;
        }

        if (image == null)
        {
            return;
        }

        tiledImageDescriptor = image;
        this.sheetName = sheetName;

        if (tiledImageDescriptor.mip == null)
        {
            Debug.Log(string.Format("TiledImage with name: {0} has null mip list.", image.Name));
            return;
        }

        currentSheetDoc = sheetDoc;
        sheetPort = port;

        bool isVector = sheetDoc.IsVector();
        Rect portRect;
        Vector2 realSheetSizeMm;
        // A vector page uses a port rect fixed to the page's real extent; a raster image uses the
        // port rect directly as a fraction of the image.
        if (isVector && pageDesc != null)
        {
            realSheetSizeMm = SheetsHelper.GetRotatedExtent(pageDesc, sheetDoc);
            portRect = SheetsHelper.GetFixedPortRect(currentSSheet, sheetPort, realSheetSizeMm);
        }
        else
        {
            portRect = SheetsHelper.GetPortRect(currentSSheet, sheetPort);
        }

        uniqueImgSize = tiledImageDescriptor.tileSize - 2 * tiledImageDescriptor.borderSize;
        border = 2 * tiledImageDescriptor.borderSize;
        sizeAborder = border + uniqueImgSize;
        fullSize = uniqueImgSize + 2f * border;

        // Each mip's grid covers only the tiles that overlap the port rect, not the whole image.
        tilesByZoom = new TileParams[tiledImageDescriptor.mip.Count][,];

        // These carry the grid origin of the previous, finer mip, so that absolute child indexes
        // can be turned into indexes local to that grid.
        int upperCol2 = 0;
        int upperRow2 = 0;
        for (int zoom = 0; zoom < tiledImageDescriptor.mip.Count; zoom++)
        {
            SheetParams p = GetSheetParams(zoom, portRect, sheetDoc.IsVector());
            zoom2sheetParams.Add(p);

            int rows = tiledImageDescriptor.mip[zoom].row.Count;
            int cols = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;

            int lower_col = Math.Min(Mathf.CeilToInt(p.portRectPixels.xMax / sizeAborder), cols);
            int lower_row = Math.Min(Mathf.CeilToInt(p.portRectPixels.yMax / sizeAborder), rows);

            int upperCol = Math.Max((int)(p.portRectPixels.xMin / sizeAborder), 0);
            int upperRow = Math.Max((int)(p.portRectPixels.yMin / sizeAborder), 0);

            int actualCols = lower_col - upperCol;
            int actualRows = lower_row - upperRow;

            tilesByZoom[zoom] = new TileParams[actualRows, actualCols];

            TileParams[,] childTilesByZoom = zoom > 0 ? tilesByZoom[zoom - 1] : null;
            // GetUpperBound returns the last valid index, which is length − 1.
            int maxRow = zoom > 0 ? childTilesByZoom.GetUpperBound(0) : 0;
            int maxCol = zoom > 0 ? childTilesByZoom.GetUpperBound(1) : 0;

            for (int row = 0; row < actualRows; row++)
            {
                for (int col = 0; col < actualCols; col++)
                {
                    string tileId = tiledImageDescriptor.mip[zoom].row[row + upperRow].tileId[col + upperCol];

                    TileParams newTile = new TileParams
                    {
                        zoom = zoom,
                        x = col + upperCol,
                        y = row + upperRow,
                        tileID = tileId
                    };

                    TileParams tile = newTile;

                    // tile is a fresh local on each iteration, so each closure refers to its own
                    // tile.
                    tile.visibilityFlags.OnStateChanged += (v) => Tile_visibilityFlags_OnStateChanged(tile, v);

                    // A vector tile is rendered with a zoom equal to the larger sheet dimension
                    // divided by the tile size, and an offset from the tile's center to the
                    // sheet's center with y negated. For a 1024×768 sheet and 256 tiles, zoom is
                    // 4; tile (0,0) gets (−128,−128) + (512,384) = (384,256), which becomes
                    // (384,−256).
                    if (isVector)
                    {
                        int tileSizePixels = tiledImageDescriptor.tileSize;

                        Vector2 vectorSheetSizePixels = p.realSheetSizePixels;
                        float zoomFactor = Math.Max(vectorSheetSizePixels.x, vectorSheetSizePixels.y) / tileSizePixels;
                        Vector2 offset = new Vector2(-(0.5f + col) * tileSizePixels, -(0.5f + row) * tileSizePixels);
                        offset += vectorSheetSizePixels * 0.5f - p.renderOffset;
                        offset.y = -offset.y;

                        tile.renderOffset = offset;
                        tile.renderZoom = zoomFactor;
                    }

                    // Children lie in the finer mip at twice the absolute index, minus that grid's
                    // origin. For example, col 3 with upperCol 0 and upperCol2 1 gives childCol 5.
                    // The slot order is (r,c), (r+1,c), (r+1,c+1), (r,c+1), and a slot stays null
                    // when outside the bounds checks.
                    if (zoom > 0)
                    {
                        int childCol = (col + upperCol) * 2 - upperCol2;
                        int childRow = (row + upperRow) * 2 - upperRow2;
                        tile.children = new TileParams[4];
                        if (childRow >= 0 && childCol >= 0)
                        {
                            tile.children[0] = AccessArray(childTilesByZoom, childRow, childCol);
                        }
                        if (childRow + 1 < maxRow && childCol >= 0)
                        {
                            tile.children[1] = AccessArray(childTilesByZoom, childRow + 1, childCol);
                        }
                        if (childRow + 1 < maxRow && childCol + 1 < maxCol)
                        {
                            tile.children[2] = AccessArray(childTilesByZoom, childRow + 1, childCol + 1);
                        }
                        if (childRow >= 0 && childCol + 1 < maxCol)
                        {
                            tile.children[3] = AccessArray(childTilesByZoom, childRow, childCol + 1);
                        }
                    }
                    // Each tile is kept both in the flat list, which is used for sorting and the
                    // budget, and in its mip grid, which is used for lookup by index.
                    tilesData.Add(tile);
                    tilesByZoom[zoom][row, col] = tile;
                }
            }
            upperCol2 = upperCol;
            upperRow2 = upperRow;
        }

        tilesContainer.SetActive(true);
        // The rotation is reset so that SetTransformFromPort starts from a known state.
        sheetTransform.rotation = Quaternion.identity;
        SheetsHelper.SetTransformFromPort(currentSheetDoc, sheetPort, sheetTransform);

        MoveSheet2Position(origPosition);

        if (allowRepositionSheet)
        {
            CreatePivotPointsForSheetReposition();
        }
        if (sheetChanged != null)
        {
            sheetChanged(currentSheetDoc.UUID, sheetPort.Id, sheetTransform.position);
        }
        // Both flags make the coroutines run a full pass on their next tick even if the camera has
        // not moved.
        forceTilesSignUpdate = true;
        aux.Singleton<SectionCut>.Instance.LinkSheetPlane(GetSheetContainer());
        forceUpdateTiles = true;

        if (lookAtSheet)
        {
            LookAtSheet();
        }
        // HDR stays off while a sheet is shown; Clear turns it back on.
        aux.Singleton<SettingsService>.Instance.CurrentSettings.HDRAllowed = false;
    }

    /// <summary>
    /// The quad is created lazily the first time the flag state turns true. CreateTile can leave
    /// sceneObj null when the tile misses the port, in which case nothing is shown. Turning the
    /// state false only deactivates the quad and keeps it for reuse.
    /// </summary>
    void Tile_visibilityFlags_OnStateChanged(TileParams tileParams, bool state)
    {
        if (tileParams.deleted)
        {
            return;
        }
        if (state)
        {
            if (tileParams.sceneObj == null)
            {
                CreateTile(tileParams);
            }
            if (tileParams.sceneObj != null)
            {
                tileParams.sceneObj.SetActive(true);
                Material m = tileParams.sceneObj.GetComponent<MeshRenderer>().material;
                if (m != null)
                    m.mainTexture = tileParams.texture;
            }
        }
        else
        {
            if (tileParams.sceneObj != null)
            {
                tileParams.sceneObj.SetActive(false);
            }
        }
    }

    /// <summary>
    /// The normal is the sheet's forward axis, through the container's position.
    /// </summary>
    public Plane GetPlane()
    {
        return new Plane(sheetTransform.forward, sheetTransform.position);
    }

    /// <summary>
    /// Holds the per-mip values that OpenSheet computes once; list index equals mip index.
    /// </summary>
    class SheetParams
    {
        public int zoom;
        public Vector2 realSheetSizePixels;
        public Rect portRectPixels;
        public float pixels2units;
        public Vector3 tilesOffset;
        public Vector2 renderOffset;
        /// <summary>
        /// One material is shared by all mask quads of a mip, which is why RemoveTile skips it when
        /// destroying tile materials.
        /// </summary>
        public Material maskMaterial;
    }

    /// <summary>
    /// The Visible and TextureLoaded flags are stored in one FlagsAllTrue, whose OnStateChanged
    /// event drives creation and hiding of the tile's quad.
    /// </summary>
    class TileParams : IComparable<TileParams>
    {
        public enum eVisibleFlags
        {
            Visible = 0,
            TextureLoaded = 1,
            COUNT = 2,
        }

        public bool deleted;
        public int zoom;
        public int x;
        public int y;
        public float priority;
        public float priorityZoom;
        public TileParams[] children;
        public GameObject sceneObj;
        public Vector2 renderOffset;
        public float renderZoom;
        public string tileID;
        private Texture _texture;
        public FlagsAllTrue visibilityFlags = new FlagsAllTrue((int)eVisibleFlags.COUNT);

        public bool Visible
        {
            get { return visibilityFlags.Get((int)eVisibleFlags.Visible); }
            set { visibilityFlags.Set((int)eVisibleFlags.Visible, value, false); }
        }

        public Texture texture
        {
            get { return _texture; }
            // Assigning the texture also updates TextureLoaded; null clears it.
            set
            {
                _texture = value;
                TextureLoaded = _texture != null;
            }
        }

        public bool TextureLoaded
        {
            get { return visibilityFlags.Get((int)eVisibleFlags.TextureLoaded); }
            private set { visibilityFlags.Set((int)eVisibleFlags.TextureLoaded, value, false); }
        }

        /// <summary>
        /// other.Visible is compared with this.Visible, so visible tiles (true) sort before hidden
        /// ones. Ties are broken by priorityZoom ascending, then priority ascending: a visible tile
        /// with priorityZoom −1 sorts before a visible tile with 50.
        /// </summary>
        public int CompareTo(TileParams other)
        {
            int result = other.Visible.CompareTo(Visible);
            if (result == 0)
            {
                result = priorityZoom.CompareTo(other.priorityZoom);
                if (result == 0)
                {
                    return priority.CompareTo(other.priority);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// For a vector sheet the image covers only the port, so the full sheet size in pixels is image
    /// size ÷ port fraction, shifted right by the mip index. A width of 700 over a 0.5 port gives
    /// 1400 at mip 0 and 700 at mip 1. For a raster sheet the image is the whole sheet and the port
    /// is a sub-rectangle of it.
    /// </summary>
    SheetParams GetSheetParams(int zoom, Rect portRect, bool isVector)
    {
        Vector2 mn, mx;
        SheetsHelper.GetSheetMinMax(sheetPort, out mn, out mx);
        Vector2 sheetSizeMm = mx - mn;

        Vector2 realSheetSizePixels;
        Rect rectPixels;
        Vector2 renderOff;
        Vector2 renderSize;
        
        if (isVector)
        {
            realSheetSizePixels = new Vector2((int)((tiledImageDescriptor.width / portRect.width)) >> zoom, (int)((tiledImageDescriptor.height / portRect.height)) >> zoom);
            rectPixels = new Rect(0.0f, 0.0f, tiledImageDescriptor.width >> zoom, tiledImageDescriptor.height >> zoom);
            renderSize = new Vector2(rectPixels.width, rectPixels.height);
            renderOff = new Vector2(realSheetSizePixels.x * portRect.x, realSheetSizePixels.y * portRect.y);
        }
        else
        {
            realSheetSizePixels = new Vector2(tiledImageDescriptor.width >> zoom, tiledImageDescriptor.height >> zoom);
            renderSize = new Vector2(realSheetSizePixels.x * portRect.width, realSheetSizePixels.y * portRect.height);
            rectPixels = new Rect(portRect.x * realSheetSizePixels.x, portRect.y * realSheetSizePixels.y, renderSize.x, renderSize.y);
            renderOff = Vector2.zero;
        }

        // Sheet units per pixel of this mip: a port 297 high rendered at 990 pixels gives 0.3, and
        // the value doubles with each coarser mip as renderSize halves.
        float pixels2units = sheetSizeMm.y / renderSize.y;

        // Chosen so that local = pixel × pixels2units + tilesOffset maps the port rect's pixel
        // origin onto mn.
        Vector3 tilesOffset = (Vector3)(-rectPixels.position * pixels2units + mn);

        // A new mask material is created for each mip on every OpenSheet call.
        Material mask = new Material(Shader.Find("Custom/Mask"));

        return new SheetParams
        {
            pixels2units = pixels2units,
            portRectPixels = rectPixels,
            tilesOffset = tilesOffset,
            renderOffset = renderOff,
            zoom = zoom,
            maskMaterial = mask,
            realSheetSizePixels = realSheetSizePixels
        };
    }

    /// <summary>
    /// Does nothing if the tile already has a texture. Vector tiles are queued for rendering;
    /// raster tiles are fetched from the cache in a coroutine.
    /// </summary>
    void LoadTileImg(TileParams tileParams)
    {
        if (tileParams.TextureLoaded == false)
        {
            if (currentSheetDoc.IsVector())
            {
                UseVectorImage(tileParams);
            }
            else
            {
                StartCoroutine(UseImage(tileParams));
            }
        }
    }

    /// <summary>
    /// Destroys the tile's own materials, skipping the mip's shared mask, then its mesh and object,
    /// and finally releases its texture.
    /// </summary>
    void RemoveTile(TileParams tileParams)
    {
        if (tileParams.sceneObj != null)
        {
            Material mask = zoom2sheetParams[tileParams.zoom].maskMaterial;
            foreach (Renderer r in tileParams.sceneObj.GetComponentsInChildren<Renderer>(true))
            {
                if (r.sharedMaterial != null && r.sharedMaterial != mask)
                    UnityEngine.Object.Destroy(r.sharedMaterial);
            }
            UnityEngine.Object.Destroy(tileParams.sceneObj.GetComponent<MeshFilter>().sharedMesh);
            UnityEngine.Object.Destroy(tileParams.sceneObj);
            tileParams.sceneObj = null;
        }
        UnloadTexture(tileParams);
    }

    /// <summary>
    /// Clearing the texture also clears TextureLoaded; the cache entry is dropped under the current
    /// sheet's guid and the descriptor's tile id.
    /// </summary>
    void UnloadTexture(TileParams tileParams)
    {
        if (tileParams.texture != null)
        {
            tileParams.texture = null;
            string tileId = tiledImageDescriptor.mip[tileParams.zoom].row[tileParams.y].tileId[tileParams.x];
            aux.Singleton<TilesTextureCache>.Instance.RemoveTileTextureFromCache(currentSSheet.guid, tileId);
        }
    }

    /// <summary>
    /// uvs is the tile's footprint in mip pixels at pitch sizeAborder. Only the part that overlaps
    /// the port rect gets a quad. With a pitch of 256, tile x 0 and a port starting at x 100, the
    /// overlap is 100..256, so offSet.x is 100 and the UV width is 156/256. Returns false with no
    /// quad when the overlap is empty.
    /// </summary>
    bool CreateTile(TileParams tileParams)
    {
        int i = tileParams.y;
        int j = tileParams.x;
        int zoom = tileParams.zoom;

        SheetParams p = zoom2sheetParams[zoom];

        Rect uvs = new Rect(j * sizeAborder, i * sizeAborder, sizeAborder, sizeAborder); // origen en esquina superior izquierda
        Rect tileInter = Intersect(uvs, p.portRectPixels);

        if (tileInter.height > 0 && tileInter.width > 0 && currentSSheet != null)
        {
            Vector2 offSet = Vector2.zero;
            //Determines if tile is on the border of a sheet.
            if (tileInter.width < sizeAborder)
            {
                offSet.x = Math.Max(p.portRectPixels.x - uvs.x, 0);
            }
            if (tileInter.height < sizeAborder)
            {
                offSet.y = Math.Max(p.portRectPixels.y - uvs.y, 0);
            }

            Rect finalUv = new Rect();
            finalUv.size = tileInter.size / fullSize;
            finalUv.position = (offSet + new Vector2(border / 2.0f, border / 2.0f)) / fullSize; // origen en esquina inferior izquierda

            // Vector tiles flip V: y becomes 1 − y with a negative height.
            if (currentSheetDoc.IsVector())
            {
                finalUv.Set(finalUv.x, 1f - finalUv.y, finalUv.width, -finalUv.height);
            }
            Vector2 tileSize = tileInter.size * p.pixels2units;

            GameObject tileGO = CreateTileObj(tileSize, finalUv, zoom);
            // Tile and mask queues step by 4 per mip: 3010/3011 for mip 0 and 3014/3015 for mip 1.
            tileGO.GetComponent<Renderer>().material.renderQueue = 3010 + (zoom * 4);

            // The mask is a copy of the tile quad, parented at zero offset, that draws the mip's
            // mask material one queue after the tile.
            GameObject child = GameObject.Instantiate(tileGO);
            child.transform.parent = tileGO.transform;
            child.transform.localPosition = new Vector3(0, 0, 0f);

            child.GetComponent<Renderer>().material = p.maskMaterial;
            child.GetComponent<Renderer>().material.renderQueue = 3011 + (zoom * 4);
            tileParams.sceneObj = tileGO;
            int maxZoomCount = zoom2sheetParams.Count - 1;
            tileGO.name = String.Format("{0}, [{1}, {2}]", zoom, j, i);

            tileGO.transform.SetParent(sheetTransform, false);
            // New tiles get the same depth offset that UpdateTilesOffset applies, so they line up
            // with existing tiles until its next pass.
            tileGO.transform.localPosition = new Vector3(p.tilesOffset.x, p.tilesOffset.y, lastOffsetZ * (zoom - maxZoomCount)) +
                new Vector3((uvs.x + offSet.x) * p.pixels2units, (uvs.y + offSet.y) * p.pixels2units, 0.0f);
            tileGO.transform.localRotation = Quaternion.identity;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Max is clamped first, then min. Disjoint rects give a negative size; for 0..10 against
    /// 20..30, xMin is 20 and xMax is 10, giving width −10. CreateTile rejects this with its &gt; 0
    /// checks.
    /// </summary>
    public static Rect Intersect(Rect rect, Rect borders)
    {
        Rect r = new Rect(rect);

        r.max = new Vector2(Mathf.Min(rect.max.x, borders.max.x),
                        Mathf.Min(rect.max.y, borders.max.y));

        r.min = new Vector2(Mathf.Max(rect.min.x, borders.min.x),
                        Mathf.Max(rect.min.y, borders.min.y));

        return r;
    }

    /// <summary>
    /// Returns the cache's enumerator; LoadTileImg runs it with StartCoroutine.
    /// </summary>
    private IEnumerator UseImage(TileParams tileParams)
    {
        System.Action<Texture> onTileFinished = GetOnTileFinishedAction(tileParams);
        return aux.Singleton<TilesTextureCache>.Instance.GetTexture(tiledImageDescriptor, currentSSheet.guid, tileParams.tileID, onTileFinished);
    }

    /// <summary>
    /// Render parameters are captured now; the cache later calls renderTexture when it serves the
    /// request. A tile hidden or deleted by then reports null for both allocation and render.
    /// Otherwise a texture is acquired and reported, and render completion is queued to
    /// deferredActions so onRendered runs at end of frame.
    /// </summary>
    private void UseVectorImage(TileParams tileParams)
    {
        System.Action<Texture> onTileFinished = GetOnTileFinishedAction(tileParams);

        int tilesize = tiledImageDescriptor.tileSize;
        float zoom = tileParams.renderZoom;
        Vector2 offset = tileParams.renderOffset;
        int rotation = currentSheetDoc.Rotation;
        int pageIdx = currentSheetDoc.PageNumber;

        Action<Action<Texture>, Action<Texture>> renderTexture = (onAllocated, onRendered) =>
            {
                if (!tileParams.Visible || tileParams.deleted)
                {
                    onAllocated(null);
                    onRendered(null);
                    return;
                }

                Texture2D tex = VectorDocumentProcessor.Instance.AcquireNewTexture(tilesize, tilesize);

                onAllocated(tex);

                VectorDocumentProcessor.Instance.AsyncRenderDocumentToTile(sheetName, pageIdx, offset, zoom, rotation, tex, this, 
                    t => deferredActions.Add(() => onRendered(tex)));
            };
        aux.Singleton<TilesTextureCache>.Instance.GetTextureQueued(currentSSheet.guid, tileParams.tileID, renderTexture, 
                                                    VectorDocumentProcessor.Instance.CancelRender,
                                                    onTileFinished);
    }

    /// <summary>
    /// The sheet guid is captured when the request starts, so a late completion removes its entry
    /// under the sheet that asked for it. A tile that is hidden or deleted when the texture arrives
    /// gets no texture, and the entry is removed from the cache.
    /// </summary>
    private Action<Texture> GetOnTileFinishedAction(TileParams tileParams)
    {
        string sheetGuid = currentSSheet.guid;
        return tex =>
        {
            if (!tileParams.Visible || tileParams.deleted)
            {
                aux.Singleton<TilesTextureCache>.Instance.RemoveTileTextureFromCache(sheetGuid, tileParams.tileID);
                return;
            }
            // Calls renderDisableScreenshotRequest on SceneBuilder2 when it exists, before the
            // texture is assigned.
            DisableScreenShotRequest();
            tileParams.texture = tex;
        };
    }

    private void DisableScreenShotRequest()
    {
        if (SceneBuilder2.Instance != null)
        {
            SceneBuilder2.Instance.renderDisableScreenshotRequest();
        }
    }

    private GameObject CreateTileObj(Vector2 size,  Rect uv, int mip)
    {
        GameObject testPlane = new GameObject("tile");

        MeshFilter meshFilter = testPlane.AddComponent<MeshFilter>();
        meshFilter.mesh = CreatePlane(size, uv);

        MeshRenderer renderer = testPlane.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // Reading renderer.material creates a material owned by this renderer; RemoveTile destroys
        // it.
        renderer.material.shader = Shader.Find("Custom/SheetShader");

        return testPlane;
    }

    public static Mesh CreatePlane(Vector2 size, Rect uv)
    {
        Mesh mesh = new Mesh();
        // The quad spans (0,0) to size in local xy, and each vertex takes the matching UV corner,
        // so a negative UV height flips the image.
        mesh.vertices = new Vector3[] { new Vector3(0, 0, 0), new Vector3(size.x, 0, 0), new Vector3(size.x, size.y, 0), new Vector3(0, size.y, 0) };
        mesh.uv = new Vector2[] { new Vector2(uv.x, uv.y), new Vector2(uv.x + uv.width, uv.y), new Vector2(uv.x + uv.width, uv.y + uv.height), new Vector2(uv.x, uv.y + uv.height) };
        mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3, 3, 2, 0, 2, 1, 0 }; //render 2 faces for back-face raycast
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// The two pins are created once from the prefab and reused. Each time they are placed at the
    /// port's min and max corners, with port UVs (0,0) and (1,1).
    /// </summary>
    void CreatePivotPointsForSheetReposition()
    {
        SheetPivotPin pivot;
        if (pivotPoint1 == null || pivotPoint2 == null)
        {
            pivot = SheetPivotPin.Instantiate(pinPrefab, Vector3.zero, Quaternion.identity) as SheetPivotPin;
            pivot.gameObject.SetActive(false);
            pivot.SetDrag(false);
            pivot.SetMode(true);
            pivotPoint1 = pivot;

            pivot = SheetPivotPin.Instantiate(pinPrefab, Vector3.zero, Quaternion.identity) as SheetPivotPin;
            pivot.gameObject.SetActive(false);
            pivot.SetDrag(false);
            pivot.SetMode(true);
            pivotPoint2 = pivot;
        }

        Vector2 mn, mx;
        SheetsHelper.GetSheetMinMax(sheetPort, out mn, out mx);
        pivotPoint1.position = sheetTransform.TransformPoint(mn);
        pivotPoint2.position = sheetTransform.TransformPoint(mx);
        pivotPoint1.gameObject.SetActive(true);
        pivotPoint2.gameObject.SetActive(true);
        pivotPoint1.transform.forward = sheetTransform.forward;
        pivotPoint2.transform.forward = sheetTransform.forward;
        pivot1OnPortUV.Set(0, 0);
        pivot2OnPortUV.Set(1, 1);
    }

    public bool IsDragging()
    {
        return dragging;
    }

    /// <summary>
    /// Scale factor applied to the pins' distance-based size in UpdatePivotSize.
    /// </summary>
    [SerializeField]
    private float sizeKff = 0.13f;

    /// <summary>
    /// Holds every tile of every mip of the current sheet; sorted in place by LoadUnload.
    /// </summary>
    readonly List<TileParams> tilesData = new List<TileParams>();

    [SerializeField]
    private SheetPivotPin pinPrefab;

    private SheetPivotPin pivotPoint1;
    private SheetPivotPin pivotPoint2;

    /// <summary>
    /// The pin held by the mouse between button down and button up, or null.
    /// </summary>
    private SheetPivotPin draggedPivot;

    /// <summary>
    /// Each pin's place within the port as fractions 0..1; RepositionSheet uses pivot1's value as
    /// the anchor.
    /// </summary>
    private Vector2 pivot1OnPortUV;
    private Vector2 pivot2OnPortUV;
    private bool allowRepositionSheet;

    /// <summary>
    /// The content path passed to OpenSheet; for vector sheets it is also the key used to render
    /// and close the document.
    /// </summary>
    private string sheetName;
    /// <summary>
    /// Ids of the latest SetSheet call; asynchronous callbacks compare against them to detect stale
    /// results.
    /// </summary>
    private string lastRequestedSheetUUID;
    private string lastRequestedPortId;
    private int layerSectionCut;

    /// <summary>
    /// Signed distance the sheet has moved along its normal since OpenSheet; RepositionSheet
    /// re-adds it after rebuilding the transform.
    /// </summary>
    private float sectionDist = 0.0f;

    /// <summary>
    /// Filled by render completions and drained at end of frame by DeferredActionsExecute.
    /// </summary>
    private List<System.Action> deferredActions = new List<Action>();

    readonly List<SheetParams> zoom2sheetParams = new List<SheetParams>();

    /// <summary>
    /// One grid per mip, covering only the port rect; the children arrays reference tiles of mip −
    /// 1.
    /// </summary>
    TileParams[][,] tilesByZoom;

    /// <summary>
    /// Camera position in sheet-local space from the last LoadUnload pass, used to skip passes when
    /// the camera has not moved.
    /// </summary>
    private Vector3 prevCamPos = Vector3.zero;
    /// <summary>
    /// The depth step last applied between mips, shared by UpdateTilesOffset and CreateTile.
    /// </summary>
    float lastOffsetZ;

    bool forceUpdateTiles = true;

    bool forceTilesSignUpdate;

    /// <summary>
    /// Tile budget computed by the last LoadUnload pass.
    /// </summary>
    int currentTilesToAcquire;

    private bool _dragging;
    /// <summary>
    /// Disables scene navigation while a pin is dragged, changing the setting only when the value
    /// changes.
    /// </summary>
    private bool dragging
    {
        get { return _dragging; }
        set
        {
            if (_dragging != value)
            {
                _dragging = value;
                aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !IsDragging();
            }
        }
    }
    /// <summary>
    /// The previous drag ray; RepositionSheet skips frames where the ray is unchanged.
    /// </summary>
    private Ray prevRay;
    /// <summary>
    /// Remembers the last pin mode, so pin modes are switched only on a change.
    /// </summary>
    private bool lastModeIsChangePivot;

    [SerializeField]
    float pow = 0.5f; // аргумент поставить = 1 что получить линейную зависимость | 0.5 для квадратного корня

    /// <summary>
    /// Tile edge in pixels for generated vector pyramids.
    /// </summary>
    const int vectorSheetTileSizeInPixels = 256;
    const int MaxTilesToAcquire = 512;
    const int dpiForVectorSheets = 240;
    /// <summary>
    /// Runs only while a sheet is shown and repositioning is on, which also means both pins exist.
    /// A press on a pin starts a drag. While held, Ctrl or the forced mode moves the pin within the
    /// sheet; otherwise the drag rotates, scales and moves the sheet.
    /// </summary>
    void Update()
    {
        if (!IsActive())
        {
            return;
        }

        if (!allowRepositionSheet)
        {
            return;
        }

        bool isChangePivotsMode = IsChangePivotsMode();

        if (Input.GetMouseButtonDown(0))
        {
            SheetPivotPin manipulator = GetSheetManipulator();
            if (manipulator != null)
            {
                draggedPivot = manipulator;
                draggedPivot.SetDrag(true);
                dragging = true;
            }
        }

        if (Input.GetMouseButton(0))
        {
            if (draggedPivot != null)
            {
                if (isChangePivotsMode)
                {
                    RepositionPivotPoint(draggedPivot);
                }

                else
                {
                    RepositionSheet(draggedPivot);
                }
            }
        }

        if (Input.GetMouseButtonUp(0))
        {
            if (draggedPivot != null)
            {
                draggedPivot.SetDrag(false);
            }
            dragging = false;
            draggedPivot = null;
        }

        UpdatePivotSize(pivotPoint1);
        UpdatePivotSize(pivotPoint2);

        if (lastModeIsChangePivot != isChangePivotsMode)
        {
            lastModeIsChangePivot = isChangePivotsMode;
            pivotPoint1.SetMode(!isChangePivotsMode);
            pivotPoint2.SetMode(!isChangePivotsMode);
            SceneBuilder2.Instance.renderDisableScreenshotRequest();
        }
    }

    private bool IsChangePivotsMode()
    {
        // Either Ctrl key, or the section cut's forced flag, selects pin-moving mode.
        return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || aux.Singleton<SectionCut>.Instance.forceDragPivotsMode;
    }

    /// <summary>
    /// Raycasts only against the section-cut layer and returns the pin whose sphere was hit, or
    /// null.
    /// </summary>
    private SheetPivotPin GetSheetManipulator()
    {
        if (UnityHelpers.Camera3d == null)
        {
            return null;
        }
        if (pivotPoint1 == null && pivotPoint2 == null)
        {
            return null;
        }
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
        RaycastHit hit;
        if (Physics.Raycast(ray, out hit, UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut))
        {
            if (pivotPoint1 != null && hit.collider.gameObject == pivotPoint1.sphere)
            {
                return pivotPoint1;
            }
            if (pivotPoint2 != null && hit.collider.gameObject == pivotPoint2.sphere)
            {
                return pivotPoint2;
            }
        }
        return null;
    }

    /// <summary>
    /// The mouse ray is projected onto the sheet plane and turned into a port fraction. pivot1 is
    /// measured from the min corner and pivot2 from the max corner. With mn (0,0), mx (100,50) and
    /// a point at (25,10), percents is (0.75,0.8), so pivot1 becomes (0.25,0.2). The pin itself is
    /// clamped inside the port.
    /// </summary>
    void RepositionPivotPoint(SheetPivotPin pivot)
    {
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
        Vector3 pinPosition;

        if (!TransformPositionForPin(ray, out pinPosition))
        {
            return;
        }
        
        Vector3 localPivotPosition = sheetTransform.InverseTransformPoint(pinPosition);
        Vector2 mn, mx;
        SheetsHelper.GetSheetMinMax(sheetPort, out mn, out mx);
        
        // Both corners are divided by the sheet's x scale before being compared with the local
        // position.
        mn /= sheetTransform.localScale.x;
        mx /= sheetTransform.localScale.x;
        
        Vector2 percents = mx - new Vector2(localPivotPosition.x, localPivotPosition.y);
        Vector2 delta = mx - mn;
        percents.Set(Mathf.Clamp01(percents.x / delta.x), Mathf.Clamp01(percents.y / delta.y));
        if (pivot == pivotPoint1)
        {
            pivot1OnPortUV = Vector2.one - percents;
        }
        else
        {
            pivot2OnPortUV = percents;
        }
        localPivotPosition.Set(Mathf.Clamp(localPivotPosition.x, mn.x, mx.x), Mathf.Clamp(localPivotPosition.y, mn.y, mx.y), localPivotPosition.z);
        SceneBuilder2.Instance.renderDisableScreenshotRequest();
        pivot.position = sheetTransform.TransformPoint(localPivotPosition);
    }

    /// <summary>
    /// Plane.Raycast returns false when the ray is parallel to the plane or points away from it;
    /// the caller then leaves the pin where it is.
    /// </summary>
    bool TransformPositionForPin(Ray ray, out Vector3 pos)
    {
        pos = Vector3.zero;
        Plane p = GetPlane();
        float dist;
        if (!p.Raycast(ray, out dist))
        {
            return false;
        }
        pos = ray.origin + ray.direction * dist;
        return true;
    }

    /// <summary>
    /// Moves the dragged pin to the mouse, then derives a rotation about the viewport's y axis from
    /// the old and new pin-to-pin vectors, and a scale from their length ratio. When pivot2 is
    /// dragged, pivot1 does not move, so the sheet turns and scales about pivot1. A span that grows
    /// from 100 to 150 multiplies cropBoxScale and the local scale by 1.5.
    /// </summary>
    void RepositionSheet(SheetPivotPin pivot)
    {
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.screenMousePosition);
        if (prevRay.Equals(ray))
        {
            return;
        }
        prevRay = ray;

        Vector3 pinPosition;
        if (!TransformPositionForPin(ray, out pinPosition))
        {
            return;
        }
        SceneBuilder2.Instance.renderDisableScreenshotRequest();

        Vector3 pivot2OldDelta = pivotPoint2.position - pivotPoint1.position;
        Vector3 oldPivot1Position = pivotPoint1.position;
        pivot.position = pinPosition;
        Vector3 pivot2Delta = pivotPoint2.position - pivotPoint1.position;
        Vector3 posDelta = pivotPoint1.position - oldPivot1Position;

        float dist = pivot2Delta.magnitude;
        float distOld = pivot2OldDelta.magnitude;
        float mult = distOld * dist;

        Matrix4x4 m = SheetsHelper.GetViewportMatrix(currentSheetDoc, sheetPort);
        Vector3 xAxis = m.GetColumn(0);
        Vector3 yAxis = m.GetColumn(1);
        Vector3 zAxis = m.GetColumn(2);
        Vector3 globalOrigin = m.GetColumn(3);

        Vector3 axis = yAxis;
        float cos = Vector3.Dot(pivot2OldDelta, pivot2Delta) / mult;
        // acos gives the unsigned angle; the sign comes from whether the cross product points
        // along the rotation axis.
        float angle = Mathf.Acos(Mathf.Clamp(cos, -1f, 1f)) * Mathf.Sign(Vector3.Dot(Vector3.Cross(pivot2OldDelta, pivot2Delta), axis));

        float signX = Vector3.Dot(axis, xAxis);
        float signY = Vector3.Dot(axis, yAxis);
        float signZ = Vector3.Dot(axis, zAxis);

        Vector2 mn, mx;
        SheetsHelper.GetSheetMinMax(sheetPort, out mn, out mx);
        Vector2 pivotPos = new Vector2(Mathf.Lerp(mn.x, mx.x, pivot1OnPortUV.x), Mathf.Lerp(mn.y, mx.y, pivot1OnPortUV.y));
        
        // The anchor's port x lies along xAxis and its port y along zAxis. The origin is moved to
        // the anchor before rotating and back afterwards, so the anchor stays fixed.
        Vector3 pivotDelta = xAxis * pivotPos.x + zAxis * pivotPos.y;
        globalOrigin -= pivotDelta;

        Quaternion rotation = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, axis);
        
        // An axis is rotated only when its dot product with the rotation axis differs from 1, so
        // the rotation axis itself is left as it is when it is unit length.
        if (Mathf.Abs(signX - 1.0f) > Mathf.Epsilon) xAxis = rotation * xAxis;
        if (Mathf.Abs(signY - 1.0f) > Mathf.Epsilon) yAxis = rotation * yAxis;
        if (Mathf.Abs(signZ - 1.0f) > Mathf.Epsilon) zAxis = rotation * zAxis;

        float scaleFactor = dist / distOld;
        sheetPort.cropBoxScale *= scaleFactor;
        // The corners are re-read after cropBoxScale changes, so the anchor offset reflects the
        // new scale.
        SheetsHelper.GetSheetMinMax(sheetPort, out mn, out mx);

        pivotPos = new Vector2(Mathf.Lerp(mn.x, mx.x, pivot1OnPortUV.x), Mathf.Lerp(mn.y, mx.y, pivot1OnPortUV.y));
        pivotDelta = xAxis * pivotPos.x + zAxis * pivotPos.y;

        globalOrigin += posDelta + pivotDelta;
        SheetsHelper.UpdateViewport(currentSheetDoc, sheetPort, xAxis, yAxis, zAxis, globalOrigin);

        SheetsHelper.SetTransformFromPort(currentSheetDoc, sheetPort, sheetTransform);

        // SetTransformFromPort puts the sheet back on the viewport plane, so the accumulated
        // offset along the normal is re-applied.
        sheetTransform.position = sheetTransform.position + sheetTransform.forward * sectionDist;
        sheetTransform.localScale *= scaleFactor;
    }

    /// <summary>
    /// Offset of the shown sheet from its viewport plane along the normal.
    /// </summary>
    public Vector3 GetOriginOffset()
    {
        return sheetTransform.forward * sectionDist;
    }

    /// <summary>
    /// Pin size grows with camera distance raised to pow, times sizeKff. With 0.5 and 0.13, a
    /// distance of 100 gives 1.3 and 400 gives 2.6.
    /// </summary>
    void UpdatePivotSize(SheetPivotPin pivot)
    {
        if (pivot == null)
        {
            return;
        }
        Vector3 dist = pivot.position - cameraTransform.position;
        float size = Mathf.Pow(dist.magnitude, pow) * sizeKff;
        pivot.trf.localScale = new Vector3(size, size, size);
    }
}
