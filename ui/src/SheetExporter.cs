/*
 * Exports a tiled sheet image to a single PNG or JPG file as a coroutine that yields progress
 * fractions. The tiled path first requests the tile descriptor and waits for its callback. The
 * core export then picks a mip level that fits a 4096 texture, requests the tiles one at a time
 * and copies each decoded tile into one large texture. The last completed tile triggers encoding
 * and writing the file, and returns the shared state to idle, which lets any waiting export start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using vim;

public class SheetExporter : MonoBehaviour
{
    /// <summary>
    /// ExportSheetAsEnumerator(path, isPng) also reaches the core export through this singleton
    /// rather than through its own instance.
    /// </summary>
    public static SheetExporter Instance { get { return aux.Singleton<SheetExporter>.Instance; } }
    private enum state { idle, exporting }

    [SerializeField]
    public bool EnableLogging = false;
    private TilesControllerImpl tilesControllerImpl;
    /// <summary>
    /// Tile requests in flight; with maxIntStreamCount at 1 the loop waits for the previous tile's
    /// callback before requesting the next.
    /// </summary>
    private int streamCount;
    private const int maxIntStreamCount = 1;
    /// <summary>
    /// Counts completed tiles, including null or unseekable streams; reaching tileCount is what
    /// finishes the export.
    /// </summary>
    private int finishedTiles;

    /// <summary>
    /// Shared by all exports: a new export waits while this is exporting, and Cancel or a failed
    /// tile sets it to idle, which stops the request loop.
    /// </summary>
    private state currentState;

    void Start() {
        tilesControllerImpl = GetComponentInChildren<TilesControllerImpl>();
        currentState = state.idle;
    }

    /// <summary>
    /// Each float the coroutine yields makes Unity wait one frame.
    /// </summary>
    public void ExportSheet(string path, bool isPng) {
        StartCoroutine(ExportSheetAsEnumerator(path, isPng));
    }

    /// <summary>
    /// Exports the image the child tiles controller currently holds, forwarding the core export's
    /// progress.
    /// </summary>
    public IEnumerator<float> ExportSheetAsEnumerator(string path, bool isPng) {
        var imageDescriptor = tilesControllerImpl.GetImageDescriptor();
        if (imageDescriptor == null) {
            Debug.Log(" imageDescriptor is null ");
            yield break;
        }

        var exportEnumerator = aux.Singleton<SheetExporter>.Instance.ExportSheetAsEnumerator(path, imageDescriptor, isPng);
        while (exportEnumerator.MoveNext())
        {
            yield return exportEnumerator.Current;
        }
    }

    public IEnumerator<float> ExportTiledSheetAsEnumerator(string path, ralveto.Project.Sheet sheetDoc, bool isPng) {
        if (sheetDoc.BodyType == ralveto.Project.Sheet.BodyTypeEnum.Tiles)
        {
            bool sheetLoaded = false;
            vim.TiledImage tiledImageDescriptor = null;
            // The callback may run later, so the loop below polls the flag once per frame; a null
            // descriptor from OpenTiledImage ends the export.
            Action<amazon.lib.ResultInfo, string> onSheetLoaded = (result, sheetName) => {
                sheetLoaded = true;
                tiledImageDescriptor = vim.MiscFilesAPI.Instance.OpenTiledImage(sheetName);
            };
            amazon.lib.RevisionControl.Prj4_RequestContent(sheetDoc.Body, ralveto.Project.ContentSubtype.Tiles, onSheetLoaded, null, -1, 1);
            while (!sheetLoaded)
            {
                yield return 0f;
            }

            if (tiledImageDescriptor == null)
            {
                yield break;
            }

            var exportEnumerator = ExportSheetAsEnumerator(path, tiledImageDescriptor, isPng);
            while (exportEnumerator.MoveNext())
            {
                yield return exportEnumerator.Current;
            }

            // Closed only after the core enumerator ends, which is after every tile callback has
            // returned.
            if (tiledImageDescriptor != null)
            {
                tiledImageDescriptor.Close();
                tiledImageDescriptor = null;
            }
        }
        else if (sheetDoc.BodyType == ralveto.Project.Sheet.BodyTypeEnum.PDF)
        {
            yield break;
        }
    }

    public IEnumerator<float> ExportSheetAsEnumerator(string path, vim.TiledImage tiledImage, bool isPng) {
        // Waits for a running export to finish or be canceled before claiming the state.
        while (currentState != state.idle)
        {
            yield return 0f;
        }
        currentState = state.exporting;

        float exportingProgress = 0.0f;

        if (tilesControllerImpl == null)
        {
            Debug.Log(" tilesControllerImpl is null ");
            currentState = state.idle;
            yield break;
        }

        const int maxTextureSize = 4096;

        // Picks the first mip level whose padded grid fits. Example: tileSize 256 plus 2 * border
        // 2 gives 260. Twenty columns give 20 * 256 + 4 = 5124, which is over 4096, so the next
        // level with 10 columns (2564) is used.
        int zoom = 0;
        int columnsCount = tiledImage.mip[zoom].row[0].tileId.Count;
        int rowsCount = tiledImage.mip[zoom].row.Count;
        // Padded tile edge, used when copying pixels; width and height instead add one border per
        // side to the whole image.
        int tileSize = tiledImage.tileSize + 2 * tiledImage.borderSize;
        int width = columnsCount * tiledImage.tileSize + 2 * tiledImage.borderSize;
        int height = rowsCount * tiledImage.tileSize + 2 * tiledImage.borderSize;
        if (width > maxTextureSize || height > maxTextureSize)
        {
            zoom = 1;
            // If no level fits, width and height keep the last level's values and the check below
            // aborts.
            while(zoom < tiledImage.mip.Count)
            {
                columnsCount = tiledImage.mip[zoom].row[0].tileId.Count;
                rowsCount = tiledImage.mip[zoom].row.Count;
                width = columnsCount * tiledImage.tileSize + 2 * tiledImage.borderSize;
                height = rowsCount * tiledImage.tileSize + 2 * tiledImage.borderSize;
                if (width <= maxTextureSize && height <= maxTextureSize)
                {
                    break;
                }
                ++zoom;
            }

            if (width > maxTextureSize || height > maxTextureSize)
            {
                Debug.LogWarning(String.Format("Can not export sheet, because it is too big. width: {0} height: {1} ", width, height));
                currentState = state.idle;
                yield break;
            }
        }

        if (EnableLogging)
        {
            Debug.Log(String.Format("Prepare to export sheet width: {0} height: {1}", width, height));
        }

        var textureForExport = new Texture2D(width, height);

        // Progress grows by 1/tileCount per request, e.g. 0.01 per tile for 100 tiles, so it
        // tracks requests rather than written tiles.
        int tileCount = rowsCount * columnsCount;
        float progressStep = 1.0f / (float)tileCount;

        if (EnableLogging)
        {
            Debug.Log(String.Format(" Total to export {0} tiles {1} rows {2} columns", tileCount, rowsCount, columnsCount));
        }

        int numTasks = 0;

        for (int i = 0; i < rowsCount; ++i) {
            if (EnableLogging)
            {
                Debug.Log("Exporting row " + i);
            }
            for (int j = 0; j < columnsCount; ++j) {
                // After Cancel or a failed tile, each remaining inner iteration breaks at once, so
                // no further tiles are requested.
                if (currentState != state.exporting)
                {
                    //canceled
                    break;
                }
                while (streamCount >= maxIntStreamCount)
                {
                    yield return exportingProgress;
                }
                streamCount += 1;
                if (i == 0 && j == 0)
                {
                    finishedTiles = 0;
                }

                var tileID = tiledImage.mip[zoom].row[i].tileId[j];
                // ImagePostLoaded receives i as its row and j as its column, so sX grows with j
                // and sY with i.
                var rowIndex = j;
                var columnIndex = i;

                // On an exception the export is abandoned: state goes idle and counters reset, so
                // no file is written.
                Action<Stream> requestSheetTileCallback = (stream) =>
                {
                    try
                    {
                        ImagePostLoaded(stream, textureForExport, columnIndex, rowIndex, tiledImage.borderSize, path, tileCount, isPng, tileSize);
                    }
                    catch
                    {
                        streamCount -= 1;
                        finishedTiles = 0;
                        currentState = state.idle;
                    }
                    // Runs on both paths, so the wait below ends once every requested callback has
                    // returned.
                    numTasks -= 1;
                };
                numTasks += 1;
                amazon.lib.RevisionControl.RequestSheetTile(tiledImage, tileID, requestSheetTileCallback);

                exportingProgress += progressStep;
            }
        }

        // The file itself is written inside the last tile's callback, not here.
        while (numTasks > 0)
        {
            yield return exportingProgress;
        }
    }

    /// <summary>
    /// row and column are tile indices, border is the padding per side and tileSize the padded
    /// edge.
    /// </summary>
    private void ImagePostLoaded(Stream stream, Texture2D textureForExport, int row, int column, int border,
        string path, int tileCount, bool isPng, int tileSize) {
        using (stream) {
            // Missing or unseekable tiles still count as finished so the export can complete,
            // leaving that area of the texture unwritten.
            if (stream == null) {
                Debug.Log(" null stream ") ;
                ++finishedTiles;
                --streamCount;
                return;
            }

            if (!stream.CanSeek) {
                Debug.Log(" !stream.CanSeek stream ");
                ++finishedTiles;
                --streamCount;
                return;
            }

            // Rewinds, then copies the whole stream into memory in 16 KB chunks for LoadImage.
            stream.Position = 0;
            var buffer = new byte[0x4000];
            using (var ms = new MemoryStream()) {
                int bytesRead;
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    ms.Write(buffer, 0, bytesRead);
                }
                // LoadImage replaces the 4x4 placeholder with the decoded size.
                var texture = new Texture2D(4, 4, TextureFormat.RGB24, false);
                texture.LoadImage(ms.ToArray());
                texture.filterMode = FilterMode.Trilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.Apply(false, false);
                // Reads a tileSize square from the bottom-left of the decoded tile, so each tile
                // image must be at least that large.
                var textureData = texture.GetPixels(0, 0, tileSize, tileSize);
                // Tiles step by the unpadded size, so neighbours overlap by 2*border. Example:
                // tileSize 260, border 2, column 3 gives sX 768 and spans up to 1028, while column
                // 4 starts at 1024.
                var sX = column * (tileSize - 2*border);
                var sY = row * (tileSize - 2*border);
                textureForExport.SetPixels(sX, sY, tileSize, tileSize, textureData);
                DisposeTexture(texture);

                ++finishedTiles;
                if(finishedTiles % 10 == 0)
                {
                    Debug.Log("Exported tiles count: " + finishedTiles);
                }
                // The last finished tile encodes and writes the file, resets the counter and state
                // so a waiting export can start, and destroys the large texture.
                if (finishedTiles >= tileCount) {
                    textureForExport.Apply();
                    byte[] bytes = isPng ? textureForExport.EncodeToPNG() : textureForExport.EncodeToJPG();
                    File.WriteAllBytes(path, bytes);
                    Debug.Log(String.Format("Took screenshot to: {0}", path));
                    finishedTiles = 0;
                    currentState = state.idle;

                    DisposeTexture(textureForExport);
                }
            }
        }
        // Frees the request slot the export loop is waiting on; the early returns above free it
        // themselves.
        --streamCount;
    }

    /// <summary>
    /// Stops the request loop at its next check; tiles already requested still run their callbacks.
    /// </summary>
    public void Cancel()
    {
        currentState = state.idle;
        finishedTiles = 0;
    }

    private void DisposeTexture(Texture2D texture) {
        Destroy(texture);
    }
}
