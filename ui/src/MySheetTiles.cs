/*
 * Wraps a project sheet whose body is tiled, exposing its UUID and sheet data. TryCreate returns
 * false for null or non-tile sheets, whereas the constructor only logs an error and leaves
 * sheetDoc null.
 */
using UnityEngine;
using static ralveto.Project;
using vim;

public class MySheetTiles
{
    public MySheetTiles(ralveto.Project.Sheet sheetDoc)
	{
        if(sheetDoc.BodyType == Sheet.BodyTypeEnum.Tiles)
        {
            this.sheetDoc = sheetDoc;
        }
        else
        {
            Debug.LogError("check BodyType");
        }
    }

    public static bool TryCreate(Sheet sheetDoc, out MySheetTiles sheetTiles)
    {
        sheetTiles = null;
        if(sheetDoc != null && sheetDoc.BodyType == Sheet.BodyTypeEnum.Tiles)
        {
            sheetTiles = new MySheetTiles(sheetDoc);
        }
        return sheetTiles != null;
    }

    public ralveto.Project.Sheet sheetDoc { get; private set; }

    public string UUID { get { return sheetDoc.UUID; } }

    public vim.SSheet sheet { get { return sheetDoc.sheet; } }
}
