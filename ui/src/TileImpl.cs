/*
 * Shows one tile of a tiled image through an iGUIImage on the same GameObject. Init sets its size,
 * zoom, grid cell and a cleared image, and SetTexture records which descriptor and image name it
 * reads. Show displays the cache's empty texture first. It then looks up the tile id for its zoom,
 * row and column and starts a coroutine on the shared TilesTextureCache, whose callback assigns
 * the loaded texture.
 */
using aux;
using iGUI;
using UnityEngine;
using vim;

public class TileImpl : MonoBehaviour
{
    private float width;
    private float height;
    private int zoom;
    private iGUIImage image;
    private TiledImage tiledImageDescriptor;
    private string tiledImageName;
    private bool visible;

    #region Properties

    public float     Width      { get { return width;      } }
    public float     Height     { get { return height;     } }
    public int       Zoom       { get { return zoom;       } }
    public int Row        { get; set; }
    public int       Column     { get; set; }

    public float X {
        get { return image.positionAndSize.x; }
        set { image.positionAndSize.x = value; }
    }

    public float Y {
        get { return image.positionAndSize.y; }
        set { image.positionAndSize.y = value; }
    }

    public bool Cached { get; set; }

    #endregion

    /// <summary>
    /// Init, X, Y and Show all go through this image, so it must be fetched before any of them
    /// runs.
    /// </summary>
    private void Awake() {
        image = GetComponent<iGUIImage>();
    }

    /// <summary>
    /// Clears the previous picture, so a reused tile shows nothing until Show loads a new one.
    /// </summary>
    public void Init(float w, float h, int zoom, int row,int column) {
        image.positionAndSize.width  = width  = w;
        image.positionAndSize.height = height = h;
        this.zoom   = zoom;
        image.image = null;
        Row         = row;
        Column      = column;
    }

    public void SetTexture(TiledImage tiledImageDescriptor, string tiledImageName) {
        this.tiledImageDescriptor = tiledImageDescriptor;
        this.tiledImageName       = tiledImageName;
    }

    /// <summary>
    /// SetTexture must have been called, and mip[zoom].row[Row].tileId[Column] must exist in the
    /// descriptor.
    /// </summary>
    public void Show(string sheetGuid) {
        image.image = Singleton<TilesTextureCache>.Instance.EmptyTexture2D;
        string cacheId = string.Format("{0}_TiledImage_{1}_{2}_{3}", tiledImageName, zoom, Row, Column);
        string tileID = tiledImageDescriptor.mip[zoom].row[Row].tileId[Column];
        StartCoroutine(UseImage(cacheId, tileID, sheetGuid));
    }

    private System.Collections.IEnumerator UseImage(string cache_id, string tileID, string sheetGuid) {
        return Singleton<TilesTextureCache>.Instance.GetTexture(tiledImageDescriptor,sheetGuid, tileID, ImageLoadedCallback);
    }

    /// <summary>
    /// Runs when the cache delivers the texture and replaces the empty placeholder.
    /// </summary>
    private void ImageLoadedCallback( Texture texture ) {
        image.image      = texture;
    }
}
