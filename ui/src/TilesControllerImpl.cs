/*
 * Shows one tiled image at a time. It keeps the descriptor, the mip index (zoom, where 0 is full
 * resolution and each step halves width and height), a continuous scale and the container
 * position, and has the tile provider build and refresh tiles. Panning goes through MoveTiles,
 * which clamps and applies a position, and EndMovingTiles, which stores it in positionAndSize and
 * refreshes tiles, so callers pair the two. Zooming keeps scale between minScale and maxScale. At
 * a bound it steps to the neighbouring mip with scale reset to 1, then pans so the point under the
 * finger stays put. The zooming flag lets one zoom coroutine run at a time.
 */
using System;
using System.Collections;
using aux;
using UnityEngine;

public class TilesControllerImpl : iGUI.iGUICustomContainer {
    public iGUI.iGUIContainer SheetBorderContainer;
    private TileProviderImpl tileProvider;

    //Текущий множетель картинки.
    private vim.TiledImage tiledImageDescriptor;
    /// <summary>
    /// Mip index into tiledImageDescriptor.mip; the real size at this level is width &gt;&gt; zoom,
    /// so larger values mean smaller images.
    /// </summary>
    private int zoom;


    public Action OnPositionChanged;

    //Текущая позиция изображения.
    private Vector2 currentPosition;
    private Vector2 customScaleCenter;

    //Зуммирование.
    private Rect absRect;
    /// <summary>
    /// Scale bounds. In ZoomOnEnum, reaching either one switches mip and resets scale to 1;
    /// ClearTiles restores these values.
    /// </summary>
    private float maxScale = 2f;
    private float minScale = 0.5f;
    private float currentWidth;
    private float currenHeight;
    /// <summary>
    /// Set while a zoom coroutine runs; ZoomOn and StandAloneZoomOn return early while it is true.
    /// </summary>
    private bool zooming = false;

    private string sheetGuid;

    private TiledImageCoordinateHelper coordinateHelper;

    /// <summary>
    /// True while MoveTilesWithAnimation runs; its loop exits once this is cleared.
    /// </summary>
    private bool IsMoving;

    /// <summary>
    /// Вернет текущий зум.
    /// </summary>
    public int Zoom {
        get { return zoom; }
    }

    /// <summary>
    /// Вернет текущий скейл. По ширине.
    /// </summary>
    public float Scale {
        // Returns only the x component; every scale assignment in this class is uniform on both
        // axes.
        get { return scale.x; }
    }


    private static float halfScreenWidth {
        get { return UnityHelpers.ui3ScreenWidth / 2f; }
    }

    private static float halfScreenHeight {
        get { return UnityHelpers.ui3ScreenHeight / 2f; }
    }

    /// <summary>
    /// Screen width, because RefreshAbsRect stores the screen rect in absRect.
    /// </summary>
    private float ViewSize {
        get { return absRect.width; }
    }


    #region UNITY_METHODS

    private void Awake() {
        // Keeps absRect matching the screen after resolution or UI DPI changes.
        Events.Subscribe<ResolutionChange>(OnResolutionChange);
        RetinaSupport.OnUiDPIScaleWasChanged += RefreshAbsRect;
        tileProvider = GetComponent<TileProviderImpl>();
        zoom = 0;
        currentPosition = Vector2.one * 2;
    }

	private void Start() {
	    RefreshAbsRect();
	}

    #endregion

    #region CALLBACKS

    private void OnResolutionChange(ResolutionChange eventobject) {
        RefreshAbsRect();
    }

    private void RefreshAbsRect() {
        this.absRect = new Rect(0, 0, UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);
    }

    #endregion

    #region PUBLIC_METHODS


    /// <summary>
    /// Disables the container, then closes the current image and removes its tiles.
    /// </summary>
    public void Close() {
        setEnabled(false);
        ClearTiles();
    }

    public TiledImageCoordinateHelper GetCoordinateHelper() {
        return coordinateHelper;
    }

    public vim.TiledImage GetImageDescriptor() {
        return tiledImageDescriptor;
    }

    /// <summary>
    /// Отображает лист с определенной детализацией.
    /// </summary>
    public void OpenSheet(vim.TiledImage image, string sheetGuid) {
        // Starts at the last, lowest-resolution mip; e.g. 4 mips give level 3.
        int zoomLevel = image.mip.Count - 1;

        OpenSheet(image, zoomLevel, sheetGuid);

        // Puts the sheet centre on the screen centre; the delta is taken against currentPosition
        // because MoveTiles is relative.
        Vector2 targetPosition = new Vector2(halfScreenWidth, halfScreenHeight - absRect.y) - GetSheetCenter(tiledImageDescriptor, zoom);
        Vector2 moveDelta = targetPosition - currentPosition;

        MoveTiles(moveDelta);
        EndMovingTiles();
        AlignRealImageBorders();
    }

    public void OpenSheet(vim.TiledImage image, Vector3 sheetParams, string sheetGuid) {
        // sheetParams.z is the wanted image width as a fraction of the view width, in the form
        // GetCurrentSheetParams returns.
        float targetRealWidth = sheetParams.z * ViewSize;

        float delta = float.MaxValue;
        int newZoom = image.mip.Count - 1;
        // Picks the mip whose real width is closest to the target. Example: view 1024 and z 2 give
        // 2048; width 8000 gives 1000, 2000, 4000 and 8000 for mips 3 to 0, differences 1048, 48,
        // 1952 and 5952, so mip 2 wins. Scanning from the highest index with a strict comparison
        // keeps the lower resolution on a tie.
        for (int i = image.mip.Count - 1; i >= 0; i--) {
            int realWidth = image.width >> i;
            float newDelta = Math.Abs(realWidth - targetRealWidth);
            if (newDelta < delta) {
                delta = newDelta;
                newZoom = i;
            }
        }
        OpenSheet(image, newZoom, sheetGuid);
        // x and y are fractions of the real image size, marking the point to centre.
        MoveSheet(new Vector2(sheetParams.x, sheetParams.y));
        AlignRealImageBorders();
    }

    /// <summary>
    /// Converts the fractional point of the unscaled real image to screen coordinates and pans it
    /// to the middle of absRect.
    /// </summary>
    public void MoveSheet(Vector2 sheetView) {
        int imageWidth = tiledImageDescriptor.width >> zoom;
        int imageHeigt = tiledImageDescriptor.height >> zoom;

        Vector2 imagePositionOnScreen = coordinateHelper.ConvertImageCoordsIntoScreenCoords(new Vector2(imageWidth * (sheetView.x), imageHeigt * (sheetView.y)));
        Vector2 targetPosition = new Vector2(absRect.width / 2f, absRect.height / 2f);
        Vector2 moveDelta = targetPosition - imagePositionOnScreen;

        Vector2 moveDeltaTransformed = moveDelta;

        MoveTiles(moveDeltaTransformed);
        EndMovingTiles();
    }

    /// <summary>
    /// Reverts the screen point to image coordinates, removes the border and divides by the scaled
    /// real size, giving fractions in the form sheetParams uses.
    /// </summary>
    public Vector2 TransformScreenPositionToSheetPosition(Vector2 screenPosition) {
        int imageWidth = tiledImageDescriptor.width >> Zoom;
        int imageHeight = tiledImageDescriptor.height >> Zoom;
        Vector2 sheetPoint = coordinateHelper.ConvertImageCoordsIntoScreenCoords(screenPosition, true);
        return new Vector2((sheetPoint.x - tiledImageDescriptor.borderSize) / (imageWidth * Scale),
                           (sheetPoint.y - tiledImageDescriptor.borderSize) / (imageHeight * scale.y));
    }


    /// <summary>
    /// Without an image, the whole screen rect is returned.
    /// </summary>
    public Rect GetSheetRect() {
        if (tiledImageDescriptor == null)
            return new Rect(0, 0, UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);
        int sheetWidth = tiledImageDescriptor.width >> Zoom;
        int sheetHeight = tiledImageDescriptor.height >> Zoom;
        float scale = this.scale.x;

        // Scaled vertical padding between the tile grid and the real image, added to the top edge.
        float yOffset = scale*(positionAndSize.height - sheetHeight);
        // Centre-scaling offset of the container, as in TiledImageCoordinateHelper.Position.
        Vector2 multiplier = new Vector2(positionAndSize.width * (scale - 1) / 2, positionAndSize.height * (scale - 1) / 2);


        Vector2 upperLeft = new Vector2(0,
                                         yOffset) + currentPosition - multiplier;

        int imageBorderSizeInPixels = tiledImageDescriptor.borderSize;
        // Skips the border at the current scale; the size is the real image at this mip times
        // scale.
        Vector2 pxSize = new Vector2(imageBorderSizeInPixels, imageBorderSizeInPixels) * scale;
        Vector2 scaledImageSize = new Vector2(scale * sheetWidth, scale * sheetHeight);
        Rect sheetRect = new Rect(pxSize + upperLeft,
            scaledImageSize);
        return sheetRect;
    }

    public float GetPointsWidth() {
        if (tiledImageDescriptor == null) return 1f;
        int imageWidth = tiledImageDescriptor.width >> Zoom;
        return imageWidth * 0.75f;
    }

    /// <summary>
    /// Image size in pixels.
    /// </summary>
    public Vector2 GetPixelSize() {
        // Full-resolution size, independent of the current mip.
        if (tiledImageDescriptor == null) return Vector2.one;

        return new Vector2(tiledImageDescriptor.width, tiledImageDescriptor.height);
    }

    /// <summary>
    /// Produces (x, y, z) as OpenSheet(image, Vector3, ...) reads it. z is the scaled real width
    /// over the view width; e.g. 4096 &gt;&gt; 1 = 2048 at scale 1 in a 1024 view gives 2. x and y
    /// place the screen centre as fractions of the scaled real image.
    /// </summary>
    public Vector3 GetCurrentSheetParams() {
        int imageWidth = tiledImageDescriptor.width >> Zoom;
        int imageHeigt = tiledImageDescriptor.height >> Zoom;
        float realSize = imageWidth * Scale / ViewSize;
        Vector2 bifteCenter = coordinateHelper.ConvertImageCoordsIntoScreenCoords(new Vector2(UnityHelpers.ui3ScreenWidth / 2, UnityHelpers.ui3ScreenHeight / 2), true);
        Vector2 upperLeftBiteCorner = new Vector2(bifteCenter.x - tiledImageDescriptor.borderSize, bifteCenter.y - tiledImageDescriptor.borderSize);
        Vector2 realImageOffset = new Vector2(imageWidth * Scale, imageHeigt * scale.y);
        return new Vector3(upperLeftBiteCorner.x / realImageOffset.x, upperLeftBiteCorner.y / realImageOffset.y, realSize);
    }

    #endregion

    #region PRIVATE_METHODS

    /// <summary>
    /// Closes any previous image first. It logs and returns early on a null mip list, a null mip or
    /// an empty row list at the requested level; by then the descriptor is already stored.
    /// </summary>
    private void OpenSheet(vim.TiledImage image, int zoomLevel, string sheetGuid) {
        ClearTiles();
        if (image == null) return;

        this.tiledImageDescriptor = image;
        this.sheetGuid = sheetGuid;

        if (this.tiledImageDescriptor.mip == null) {
            Debug.Log(string.Format("TiledImage with name: {0} has null mip list.", image.Name));
            return;
        }
        this.zoom = zoomLevel;

        if (this.tiledImageDescriptor.mip[this.zoom] == null) {
            Debug.Log(string.Format("TiledImage with name: {0} has null mip at zoom {1}.", image.Name, this.zoom));
            return;
        }

        if (this.tiledImageDescriptor.mip[this.zoom].row == null || this.tiledImageDescriptor.mip[this.zoom].row.Count == 0) {
            Debug.Log(string.Format("TiledImage with name: {0} has null or empty row list at mip at zoom {1}.", image.Name, this.zoom));
            return;
        }

        // The helper must exist before RefreshTiles and later pans use it.
        coordinateHelper = new TiledImageCoordinateHelper(tiledImageDescriptor, this);

        // Container size is the mip's full tile grid, which can be larger than the real image.
        positionAndSize.width = tiledImageDescriptor.mip[zoom].row[0].tileId.Count * tiledImageDescriptor.tileSize;
        positionAndSize.height = tiledImageDescriptor.mip[zoom].row.Count * tiledImageDescriptor.tileSize;

        // Tiles carry a border on each side; e.g. tileSize 256 with border 2 gives 260.
        tileProvider.tileSize = tiledImageDescriptor.tileSize + 2 * tiledImageDescriptor.borderSize;

        setEnabled(true);
        tileProvider.ClearTiles();
        tileProvider.GenerateTiles(transform, zoom, tiledImageDescriptor, sheetGuid);
        tileProvider.RefreshTiles(coordinateHelper);
        refreshRect();
    }

    /// <summary>
    /// Picks the highest resolution that still fits. Starting from the lowest, it moves to each
    /// finer mip while both real dimensions are strictly below fitRect, and stops at the first that
    /// does not fit. Example: 4000 x 3000 with 4 mips in 1200 x 900: mip 2 is 1000 x 750 and fits,
    /// mip 1 is 2000 x 1500 and does not, so mip 2. The lowest mip is kept even if it does not fit.
    /// </summary>
    public void FitToScreen(Rect fitRect) {
        if (tiledImageDescriptor == null) return;

        int maxZoom = tiledImageDescriptor.mip.Count - 1;
        int fittedWidth = tiledImageDescriptor.width >> maxZoom;
        int fitedHeight = tiledImageDescriptor.height >> maxZoom;
        int fittedZoom = maxZoom;

        int width, height;
        for (int i = tiledImageDescriptor.mip.Count - 2; i >= 0; i--) {
            width = tiledImageDescriptor.width >> i;
            height = tiledImageDescriptor.height >> i;
            if (width < fitRect.width && height < fitRect.height) {
                fittedWidth = width;
                fitedHeight = height;
                fittedZoom = i;
            } else {
                break;
            }
        }

        InstantZoom(fittedZoom);
        // Top-left corner that centres the real image in fitRect, raised by the border container's
        // top margin.
        Vector2 targetPosition = fitRect.center - new Vector2(fittedWidth, fitedHeight) / 2;
        targetPosition.y = targetPosition.y - SheetBorderContainer.margin.top;
        MoveTiles(targetPosition - currentPosition);
        EndMovingTiles();
    }

    /// <summary>
    /// Sets the border container's margins to the gap between the tile grid and the real image,
    /// minus the centre-scaling offset. Example: grid height 1024, real height 750 and scale 1 give
    /// a top margin of 274. Values are truncated to int.
    /// </summary>
    private void AlignRealImageBorders() {
        if(SheetBorderContainer == null)
            return;

        int realImageWidth = tiledImageDescriptor.width >> Zoom;
        int realImageHeight = tiledImageDescriptor.height >> Zoom;

        Vector2 multiplier = new Vector2(realImageWidth * (scale.x - 1) / 2, realImageHeight * (scale.y - 1) / 2);

        float bottom = positionAndSize.height - realImageHeight - multiplier.y;
        float right = positionAndSize.width - realImageWidth - multiplier.x;
        SheetBorderContainer.margin.top = (int) bottom;
        SheetBorderContainer.margin.right = (int) right;
    }



    private Vector2 GetSheetCenter(vim.TiledImage tiledImage, int imageZoom) {
        // Vertical padding uses the current descriptor and zoom rather than the arguments;
        // OpenSheet passes those same values.
        float yOffset = positionAndSize.height - (tiledImageDescriptor.height >> this.zoom);

        // Removes two borders per tile from the real size; e.g. 3000 >> 2 = 750 with 3 tiles per
        // row and border 2 gives 738, so centre x is 369.
        int imageWidth = tiledImage.width >> imageZoom;
        int imageHeight = tiledImage.height >> imageZoom;
        //lower resolution images has bigger margin:
        imageWidth = imageWidth - (2 * tiledImage.borderSize * tiledImage.mip[imageZoom].row[0].tileId.Count);
        imageHeight = imageHeight - (2 * tiledImage.borderSize * tiledImage.mip[imageZoom].row.Count);

        Vector2 sheetCenter = new Vector2() {
            x = 0.5f * imageWidth, 
            y = 0.5f * imageHeight + yOffset
        };
        return sheetCenter;
    }

    /// <summary>
    /// Divides the screen delta by scale to get the unscaled position change. On each axis, a move
    /// is cancelled only when the scaled position has passed half a screen beyond an edge and the
    /// move goes further out, so moving back is allowed.
    /// </summary>
    public void MoveTiles(Vector2 moveDelta) {
        if (tiledImageDescriptor == null) return;

        Vector2 tempCurrentPosition = currentPosition + (moveDelta / scale.x);
        Vector2 tempScaledCenter = coordinateHelper.GetScaledPosition(tempCurrentPosition);

        Vector2 realImageSize = coordinateHelper.GetRealImageWidthHeight();

        if (tiledImageDescriptor != null) {
            if (tempScaledCenter.x > halfScreenWidth && moveDelta.x > 0) {
                tempCurrentPosition.x = currentPosition.x;
            } else if (tempScaledCenter.x < -realImageSize.x - halfScreenWidth && moveDelta.x < 0) {
                tempCurrentPosition.x = currentPosition.x;
            }

            if (tempScaledCenter.y > halfScreenHeight && moveDelta.y > 0) {
                tempCurrentPosition.y = currentPosition.y;
            } else if (tempScaledCenter.y < -realImageSize.y - halfScreenHeight && moveDelta.y < 0) {
                tempCurrentPosition.y = currentPosition.y;
            }
        }
        // Snaps near-zero coordinates, applies and stores the position, and notifies listeners;
        // positionAndSize is updated only by EndMovingTiles.
        tempCurrentPosition = CheckUpdatePosition(tempCurrentPosition);
        updatePosition(tempCurrentPosition);
        currentPosition = tempCurrentPosition;
        if (OnPositionChanged != null) OnPositionChanged();
    }

    /// <summary>
    /// Coordinates within [-2, 2] become 0; e.g. 1.5 becomes 0, while 2.5 is unchanged.
    /// </summary>
    private Vector2 CheckUpdatePosition(Vector2 pos) {
        if (pos.x >= -2 && pos.x <= 2) {
            pos.x = 0;
        }
        if (pos.y >= -2 && pos.y <= 2) {
            pos.y = 0;
        }
        return pos;
    }

    /// <summary>
    /// Перемещает определённый квадрат относительно точки назначения.
    /// </summary>
    /// <param name="rightMargin"> A fraction of the image width that this width will be added for view-space approximation.</param>
    public IEnumerator MoveTilesWithAnimation(Vector2 sheetView, float rightMargin) {
        // Clears IsMoving, which a running animation checks each frame, and waits until the end of
        // the frame before starting its own move.
        if (IsMoving) {
            IsMoving = false;
            yield return new WaitForEndOfFrame();
        }

        if (tiledImageDescriptor == null) yield break;
        if (coordinateHelper == null) yield break;

        IsMoving = true;
        int sW = tiledImageDescriptor.width >> zoom;
        int sH = tiledImageDescriptor.height >> zoom;

        // Unlike MoveSheet, scales the fractional point by the current scale before conversion.
        Vector2 imagePositionOnScreen = coordinateHelper.ConvertImageCoordsIntoScreenCoords(new Vector2(sW * sheetView.x * scale.x, sH * sheetView.y * scale.y));
        // Shifts the point right by half of rightMargin, so it lands that far left of centre.
        imagePositionOnScreen.x += rightMargin * 0.5f;
        Vector2 targetPosition = new Vector2(absRect.width / 2f, absRect.height / 2f);
        Vector2 moveDelta = targetPosition - imagePositionOnScreen;


        if (tiledImageDescriptor == null) yield break;
        Vector2 initPosition = currentPosition;
        Vector2 target = currentPosition + moveDelta;

        // Pushes the target out of CheckUpdatePosition's band to ±3 (Mathf.Sign gives 1 for 0); y
        // is checked only when x is outside the band.
        if (target.x >= -2 && target.x <= 2) {
            target.x = 3 * Mathf.Sign(target.x);
        } else if (target.y >= -2 && target.y <= 2) {
            target.y = 3 * Mathf.Sign(target.y);
        }
        float time = 0;
        // Time advances by Time.deltaTime, so the move takes about one second. easeInCubic gives
        // start + (end - start) * t^3; e.g. t = 0.5 covers 12.5% of the way.
        while (time < 1) {

            if (!IsMoving) break;

            float x = easeInCubic(initPosition.x, target.x, time);
            float y = easeInCubic(initPosition.y, target.y, time);
            Vector2 newPosition = new Vector2(x, y);
            newPosition = CheckUpdatePosition(newPosition);
            currentPosition = newPosition;
            updatePosition(newPosition);
            time += Time.deltaTime;
            if (OnPositionChanged != null) OnPositionChanged();
            yield return null;
        }
        // Commits the final position to positionAndSize and refreshes tiles.
        EndMovingTiles();
        IsMoving = false;
    }

    private float easeInCubic(float start, float end, float value) {
        end -= start;
        return end * value * value * value + start;
    }

    /// <summary>
    /// Call after MoveTiles: it copies currentPosition into positionAndSize.position, then
    /// refreshes tiles and the rect.
    /// </summary>
    public void EndMovingTiles() {
        if (tiledImageDescriptor == null) return;

        positionAndSize.position = currentPosition;
        tileProvider.RefreshTiles(coordinateHelper);
        refreshRect();
    }

    public void ZoomOn(float delta, Vector2 toPosition, bool buttonZoom) {
        if (tiledImageDescriptor == null) return;
        // A second request while a zoom runs is dropped, not queued.
        if (zooming) return;
        zooming = true;
        StartCoroutine(ZoomOnEnum(delta, toPosition, buttonZoom));
    }

    private IEnumerator ZoomOnEnum(float delta, Vector2 toPosition, bool buttonZoom) {
        Vector2 prevScale = scale;
        // Point under toPosition in image coordinates, recorded before the scale changes.
        Vector2 prevPositionInTile = coordinateHelper.ConvertImageCoordsIntoScreenCoords(toPosition, true);

        // Nothing moves if ChangeScale ends at the same value.
        bool scaleUnchanged = !ChangeScale(delta, buttonZoom);
        if (scaleUnchanged) {
            zooming = false;
            yield break;
        }


        bool zoomChanged = false;
        // Reaching maxScale steps to the finer mip (zoom - 1), and reaching minScale to the
        // coarser one, each with scale reset to 1. At mip 0 or the last mip, the scale stays at
        // the bound.
        if (scale.x >= maxScale && zoom > 0) {
            zoom--;
            scale = Vector2.one;
            zoomChanged = true;
        } else if (scale.x <= minScale && zoom < tiledImageDescriptor.mip.Count - 1) {
            zoom++;
            scale = Vector2.one;
            zoomChanged = true;
        }


        if (zoomChanged) {
            // Resizes the container to the new tile grid and rebuilds all tiles for the new mip.
            int imageWidth = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;
            int imageHeight = tiledImageDescriptor.mip[zoom].row.Count;

            positionAndSize.width = imageWidth * tiledImageDescriptor.tileSize;
            positionAndSize.height = imageHeight * tiledImageDescriptor.tileSize;

            tileProvider.ClearTiles();
            tileProvider.GenerateTiles(transform, zoom, tiledImageDescriptor, sheetGuid);
            AlignRealImageBorders();
        }

        Vector2 newPositionInTile = coordinateHelper.ConvertImageCoordsIntoScreenCoords(toPosition, true);
        // Where the recorded point should now be: scaled by the ratio of the scales, or after a
        // mip switch by 2 / prevScale when prevScale is above 1 and by 0.5 / prevScale otherwise,
        // since one mip step doubles or halves the size. E.g. prevScale 1.9 switched to the finer
        // mip gives 2 / 1.9.
        Vector2 normalizedPositionToTile = prevPositionInTile * (scale.x / prevScale.x);
        if (zoomChanged) {
            if (prevScale.x > 1) {
                normalizedPositionToTile = prevPositionInTile * (2 / prevScale.x);
            } else {
                normalizedPositionToTile = prevPositionInTile * (0.5f / prevScale.x);
            }
        }
        // Multiplied by scale because MoveTiles divides its delta by scale.
        MoveTiles((newPositionInTile - normalizedPositionToTile) * scale.x);
        
        EndMovingTiles();

        zooming = false;
    }

    /// <summary>
    /// Как бы базовый зум. Отличается от ZoomOn тем, что в момент зуммирования двигает карту.
    /// Используется в пермещении кнопок.
    /// </summary>
    /// <param name="delta">+ - zoom-in, - - zoom-out.</param>
    /// <param name="toPosition">Абослютная координата точка, куда нужно зумить.</param>
    public void StandAloneZoomOn(float delta, Vector2 toPosition) {
        // Each call steps one mip and resets scale to 1, whatever the size of delta.
        if (zooming) return;
        StartCoroutine(StandAloneZoomOnEnum(delta, toPosition));
    }

    private IEnumerator StandAloneZoomOnEnum(float delta, Vector2 toPosition) {
        zooming = true;
        if(tiledImageDescriptor == null) yield break;
        scaledCenter = toPosition;
        toPosition.y -= absRect.y;
        Vector2 prevScaledCenterInImageCoords = coordinateHelper.ConvertScreenCoordsIntoImageCoords(toPosition);

        // Stops at the coarsest mip for zoom-out and at mip 0 for zoom-in.
        if (zoom == tiledImageDescriptor.mip.Count - 1 && delta < 0) {
            zooming = false;
            yield break;
        }
        if (zoom == 0 && delta > 0) {
            zooming = false;
            yield break;
        }
            
        StartCoroutine(StandAloneChangeScale(delta));

        if (delta > 0 && zoom > 0) {
            zoom -= 1;
        } else if (delta < 0 && zoom < tiledImageDescriptor.mip.Count - 1) {
            zoom += 1;
        }

        setScale(Vector2.one);
        int imageWidth = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;
        int imageHeight = tiledImageDescriptor.mip[zoom].row.Count;

        positionAndSize.width = imageWidth * tiledImageDescriptor.tileSize;
        positionAndSize.height = imageHeight * tiledImageDescriptor.tileSize;

      
        tileProvider.ClearTiles();
        tileProvider.GenerateTiles(transform, zoom, tiledImageDescriptor, sheetGuid);
 
        Vector2 newScaledCenterInImageCoords = coordinateHelper.ConvertScreenCoordsIntoImageCoords(toPosition);
        AlignRealImageBorders();
        // One mip step doubles the image for zoom-in and halves it for zoom-out; e.g. a point at
        // (100, 50) is expected at (200, 100) after zooming in. The difference from where it now
        // converts to is panned away, with no scale factor needed because scale is 1 here.
        Vector2 normalizedPositionToTile = prevScaledCenterInImageCoords * ((delta > 0f) ? 2f : .5f);
        MoveTiles(newScaledCenterInImageCoords - normalizedPositionToTile);
        EndMovingTiles();
        zooming = false;
    }


    /// <summary>
    /// Clamps an out-of-range mip, returns scale to 1 and rebuilds tiles.
    /// </summary>
    private void InstantZoom(int mip) {
        if (tiledImageDescriptor == null) return;

        setScale(Vector2.one);
        zoom = mip;
        zoom = Mathf.Clamp(zoom, 0, tiledImageDescriptor.mip.Count - 1);
        int imageWidth = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;
        int imageHeight = tiledImageDescriptor.mip[zoom].row.Count;

        positionAndSize.width = imageWidth * tiledImageDescriptor.tileSize;
        positionAndSize.height = imageHeight * tiledImageDescriptor.tileSize;

        tileProvider.ClearTiles();
        tileProvider.GenerateTiles(transform, zoom, tiledImageDescriptor, sheetGuid);
        AlignRealImageBorders();
    }

    private IEnumerator StandAloneChangeScale(float delta) {
        yield break;
    }

    /// <summary>
    /// Restores the scale bounds, closes and drops the current descriptor, resets zoom and scale,
    /// then empties the provider and clears the zooming flag.
    /// </summary>
    private void ClearTiles() {
        maxScale = 2f;
        minScale = 0.5f;
        if (tiledImageDescriptor != null) {
            tiledImageDescriptor.Close();
            tiledImageDescriptor = null;
            this.zoom = 0;
            scale = Vector2.one;
            MoveTiles((Vector2.zero - currentPosition) * scale.x);
            EndMovingTiles();
        }
        tileProvider.ClearTiles();
        zooming = false;
    }



    /// <summary>
    /// Adds delta to scale and clamps it to [minScale, maxScale]; at the coarsest mip it cannot go
    /// below 1. E.g. 1.8 + 0.5 = 2.3 becomes 2, and at the last mip 1 - 0.3 = 0.7 becomes 1, so the
    /// method returns false.
    /// </summary>
    private bool ChangeScale(float delta, bool buttonZoom) {
        Vector2 tempScale = scale + (Vector2.one * delta);
        if (tempScale.x >= maxScale) {
            tempScale = Vector2.one * maxScale;
        } else if (tempScale.x <= minScale) {
            tempScale = Vector2.one * minScale;
        }

        if (zoom == tiledImageDescriptor.mip.Count - 1 && tempScale.x <= 1) {
            tempScale = Vector2.one;
        }

        // Returns whether the scale changed; button zoom goes through scaleTo, while gestures call
        // setScale at once.
        bool valueChanged = Mathf.Abs(scale.x - tempScale.x) > Mathf.Epsilon;
        if (valueChanged) {
            if (buttonZoom)
                scaleTo(tempScale, 0.1f);
            else
                setScale(tempScale);
        }

        return valueChanged;
    }

    #endregion


}
