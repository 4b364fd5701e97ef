/*
 * Converts between image coordinates of a tiled, multi-resolution picture and screen coordinates.
 * It reads the current mip level (Zoom), the continuous Scale and the container position live from
 * the controller. Sizes come from the current mip's tile grid, which can be larger than the real
 * picture; the real size is the full width and height shifted right by the mip index. Each
 * conversion first moves the container's top-left corner out by half the extra size that Scale
 * adds, as when a rectangle is scaled about its centre. The descriptor is fixed at construction,
 * so each image needs its own helper.
 */
using UnityEngine;

public class TiledImageCoordinateHelper  
{
    private vim.TiledImage tiledImageDescriptor;
    private TilesControllerImpl tiledImageController;

    /// <summary>
    /// Конструктор.
    /// </summary>
    public TiledImageCoordinateHelper(vim.TiledImage tiledImageDescriptor, TilesControllerImpl tiledImageController) {
        this.tiledImageDescriptor = tiledImageDescriptor;
        this.tiledImageController = tiledImageController;
    }

    /// <summary>
    /// Вернет ширину данного изображения.
    /// </summary>
    public int ImageWidth {
        // Counts tiles in the first row of the current mip and treats all rows as that long; e.g.
        // 4 tiles of 256 give 1024, which may exceed the real width.
        get {
            int row = tiledImageController.Zoom;
            int tilesCount = tiledImageDescriptor.mip[row].row[0].tileId.Count;

            return tilesCount * tiledImageDescriptor.tileSize;
        }
    }

    /// <summary>
    /// Вернет высоту данного изображения.
    /// </summary>
    public int ImageHeight {
        // Number of tile rows at the current mip times tileSize; e.g. 3 rows of 256 give 768.
        get {
            int row = tiledImageController.Zoom;
            int tilesCount = tiledImageDescriptor.mip[row].row.Count;

            return tilesCount * tiledImageDescriptor.tileSize;
        }
    }
    /// <summary>
    /// Вернет позицию верхнеко левого угла картини относительно экрана.
    /// </summary>
    public Vector2 Position {
        get {
            float scale = tiledImageController.Scale;
            Vector2 result = tiledImageController.positionAndSize.position;
            // Shifts left by half the width gained from scaling; e.g. width 1024 at scale 1.5
            // moves x by 1024 * 0.5 / 2 = 256. Scale 1 gives no shift, and below 1 the shift is to
            // the right.
            result.x = result.x - ImageWidth * (scale - 1) / 2;
            result.y = result.y - ImageHeight * (scale - 1) / 2;

            return result;
        }
    }

    /// <summary>
    /// Вернет отмасштабированную позицию. (Нужна для определения размера реального изображения)
    /// </summary>
    public Vector2 GetScaledPosition(Vector2 position) {
        // The same centre-scaling shift as Position, applied to a caller-supplied position instead
        // of the controller's.
        float scale = tiledImageController.Scale;
        Vector2 result = position;
        result.x = result.x - ImageWidth * (scale - 1) / 2;
        result.y = result.y - ImageHeight * (scale - 1) / 2;

        return result;
    }

    /// <summary>
    /// Вернет позицию квадрата среди тайлов.
    /// </summary>
    public Vector2 GetTilePosition(int inverseRow, int column) {
        // The caller counts rows from the bottom: with 4 rows, inverseRow 0 gives row 3 and
        // inverseRow 3 gives row 0.
        int row = tiledImageDescriptor.mip[tiledImageController.Zoom].row.Count - inverseRow - 1;
        float scale = tiledImageController.Scale;

        Vector2 result = new Vector2();
        result.x = result.x + column * tiledImageDescriptor.tileSize;
        result.y = result.y + row * tiledImageDescriptor.tileSize;
        result = result * scale;

        return ConvertImageCoordsIntoScreenCoords(result);
    }

    /// <summary>
    /// Вернет настоящие размеры изображения.
    /// </summary>
    public Vector2 GetRealImageWidthHeight() {
        int zoom = tiledImageController.Zoom;
        float scale = tiledImageController.Scale;

        // Real size of the current mip, scaled; e.g. width 3000 at zoom 2 is 750, and 900 at scale
        // 1.2. Unlike ImageWidth, this excludes tile-grid padding.
        return new Vector2(tiledImageDescriptor.width >> zoom, tiledImageDescriptor.height >> zoom) * scale;
    }  

    /// <summary>
    /// Вернет координату картинки. Если true, то конвертирует из координат картинки в обычные.
    /// </summary>
    public Vector2 ConvertImageCoordsIntoScreenCoords(Vector2 imagePosition, bool revert = false) {
        int zoom = tiledImageController.Zoom;
        float scale = tiledImageController.Scale;
        // Tile padding height at this mip; e.g. 4 rows of 256 is 1024 against 3000 >> 2 = 750,
        // giving 274.
        int yOffset = ImageHeight - (tiledImageDescriptor.height >> zoom);
        Vector2 position = tiledImageController.positionAndSize.position;
        position.x = position.x - ImageWidth * (scale - 1) / 2;
        position.y = position.y - ImageHeight * (scale - 1) / 2;
        position.y = position.y + (yOffset - 24) * scale;
        Vector2 result = position + imagePosition;
        // With revert, the origin is subtracted instead, which turns a screen point back into
        // image coordinates.
        if (revert) {
            result = imagePosition - position;
        }

        return result;
    }

    public Vector2 ConvertScreenCoordsIntoImageCoords(Vector2 ScreenPosition) {
        // Returns zero when no controller was given.
        if (tiledImageController == null) {
            return Vector2.zero;
        }

        int zoom = tiledImageController.Zoom;
        float scale = tiledImageController.Scale;
        int yOffset = ImageHeight - (tiledImageDescriptor.height >> zoom);
        Vector2 position = tiledImageController.positionAndSize.position;
        Vector2 multiplier = new Vector2(ImageWidth * (scale - 1) / 2, ImageHeight * (scale - 1) / 2);
        position -= multiplier;
        position.y = position.y + yOffset * scale;
        return ScreenPosition - position;
    }
}
