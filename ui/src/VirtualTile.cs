/*
 * Stands in for one grid tile of a tiled image and spawns a real tile object only while the tile
 * lies near the screen. Refresh compares the helper's position with the screen bounds and acts
 * only when visibility changes. It then either spawns and configures a TileImpl from the prefab,
 * or releases the cached texture and recycles the object. Init and SetTexture must supply size,
 * grid place, sheet, descriptor and prefab before the first Refresh.
 */
using UnityEngine;
using vim;
using aux;
using Vector2 = UnityEngine.Vector2;

public class VirtualTile
{
	GameObject tilePrefab;
	TiledImage tiledImageDescriptor;
	string tiledImageName;

	public bool visible;
	Transform parent;
	GameObject controlledTile;
	TileImpl controlledTileImpl;
	int tileSize;
	int zoom;

	public int Zoom
	{
		get { return zoom; }
	}

	public int Row { get; set; }
	public int Column { get; set; }
	public float X { get; set; }
	public float Y { get; set; }
	public string SheetGuid { get; set; }

	Vector2 Position
	{
		get{return new Vector2(X, Y);}
	}
	
	public void Init(int tileSize, int zoom, int row, int column, string sheetGuid)
	{
		this.tileSize = tileSize;
		this.zoom = zoom;
		Row = row;
		Column = column;
		SheetGuid = sheetGuid;
	}
	
	public void SetTexture(TiledImage tiledImageDescriptor, string tiledImageName, GameObject tilePrefab, Transform parent)
    {
		this.tiledImageDescriptor = tiledImageDescriptor;
		this.tiledImageName = tiledImageName;
		this.tilePrefab = tilePrefab;
		this.parent = parent;
	}
	
	public void Refresh(TiledImageCoordinateHelper coordinateHelper)
	{
		bool needVisiblility = false;
		var posTime = coordinateHelper.GetTilePosition(Row, Column);
		// Counts as visible within two tile sizes past the left or top edge and one past the right
		// or bottom; with 256-pixel tiles on a 1920-wide screen, x from -512 to 2176 qualifies.
		if (posTime.x >= -tileSize*2 && posTime.x <= Screen.width + tileSize &&
			posTime.y >= -tileSize*2 && posTime.y <= Screen.height + tileSize)
			needVisiblility = true;
		
		if (visible != needVisiblility)
		{
			if (needVisiblility)
			{
				controlledTile = tilePrefab.Spawn(parent);
                controlledTileImpl = controlledTile.GetComponent<TileImpl>();
				controlledTileImpl.Init(tileSize, tileSize, zoom, Row, Column);
				controlledTileImpl.X = X;
				controlledTileImpl.Y = Y;
				controlledTileImpl.Row = Row;
				controlledTileImpl.Column = Column;
				controlledTileImpl.SetTexture(tiledImageDescriptor, tiledImageName);
                controlledTileImpl.Show(SheetGuid);
			}
			else
			{
				UnloadTextureIfVisble();
				if (controlledTile != null)
					controlledTile.Recycle(true);
				controlledTile = null;
				controlledTileImpl = null;
			}
			
			visible = needVisiblility;
		}
    }

    /// <summary>
    /// Releases one use of this tile's texture, finding the tile ID by zoom, row and column; it
    /// does nothing unless the tile is currently shown.
    /// </summary>
    public void UnloadTextureIfVisble()
    {
        if (tiledImageDescriptor != null && visible)
        {
            var tile = tiledImageDescriptor.mip[zoom].row[Row].tileId[Column];
            Singleton<TilesTextureCache>.Instance.RemoveTileTextureFromCache(SheetGuid, tile);
        }
    }
}
