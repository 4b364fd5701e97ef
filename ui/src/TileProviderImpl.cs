/*
 * Builds and tracks the grid of VirtualTile objects for one zoom level of a tiled image.
 * GenerateTiles checks the descriptor, then creates one VirtualTile per row and column, stepped by
 * the tile size minus the border on both sides, with the last flipped row at Y = 0. RefreshTiles
 * passes a coordinate helper to every tile. ClearTiles and OnDestroy recycle the pooled prefab
 * instances and empty the list.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;
using vim;

using Debug = UnityEngine.Debug;

public class TileProviderImpl : MonoBehaviour
{
    public int tileSize = 256;

    public GameObject tilePrefab;

    private readonly List<VirtualTile> tiles = new List<VirtualTile>();

    /// <summary>
    /// Pre-creates 30 pooled instances of the prefab when one is assigned.
    /// </summary>
    private void Awake() {
        if( tilePrefab != null ) {
            tilePrefab.CreatePool( 30 );
        }
    }

    private void OnDestroy() {
        if( tilePrefab != null ) {
            tilePrefab.RecycleAll( true );
        }
        tiles.Clear();
    }

    /// <summary>
    /// Recycles the pooled instances first, then asks each tile to unload its texture if it is
    /// visible, and finally forgets all tiles.
    /// </summary>
    public void ClearTiles() {
        if( tilePrefab != null ) {
            tilePrefab.RecycleAll( true );
        }
        foreach(VirtualTile vt in tiles) {
            vt.UnloadTextureIfVisble();
        }
        tiles.Clear();
    }

    public void RefreshTiles(TiledImageCoordinateHelper coordinateHelper) {
        foreach (VirtualTile vitrualTile in tiles) {
            vitrualTile.Refresh(coordinateHelper);
        }
    }
    /// <summary>
    /// Appends to the existing list without clearing it, so a second call without ClearTiles keeps
    /// both sets. An out-of-range zoom returns silently, while an empty descriptor logs a warning.
    /// </summary>
    public void GenerateTiles(Transform parent, int zoom, TiledImage tiledImageDescriptor, string sheetGuid) {
        int borderSize = tiledImageDescriptor.borderSize;
        string tiledImageName = tiledImageDescriptor.Name;
        if ( tiledImageDescriptor.mip.Count == 0) {
            Debug.LogWarning("TiledImage : " + tiledImageName + " no mips");
            return;
        }
        if (zoom<0 || zoom>= tiledImageDescriptor.mip.Count) {
            return;
        }

        int numberOfRows = tiledImageDescriptor.mip[zoom].row.Count;
        if (numberOfRows == 0) {
            Debug.LogWarning("TiledImage : " + tiledImageName + " Has no tiles");
            return;
        }
        // The column count is taken from row 0 and used for every row.
        int mip0NuberOfColumns = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;
        if (mip0NuberOfColumns == 0) {
            Debug.LogWarning("TiledImage : " + tiledImageName + " Has rows with no tiles");
            return;
        }
        for (int flippedRow = 0; flippedRow < numberOfRows; flippedRow++) {
            for (int column = 0; column < mip0NuberOfColumns; column++) {
                VirtualTile vt = new VirtualTile();
            
                vt.Init(tileSize, zoom ,flippedRow, column,sheetGuid);//also sets Row and Column
                // Neighbouring tiles overlap by the two borders. Example: tileSize 256 and
                // borderSize 1 give a step of 254, and with 3 rows flippedRow 0 sits at Y = 508
                // and flippedRow 2 at Y = 0.
                vt.X = column * (tileSize-2* borderSize);
                vt.Y = (numberOfRows- 1- flippedRow) * (tileSize - 2 * borderSize);
                vt.Row = flippedRow;
                vt.Column = column;
                vt.SetTexture(tiledImageDescriptor, tiledImageName, tilePrefab, parent);

                tiles.Add(vt);
            }
        }
    }
}
