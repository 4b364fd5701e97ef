/*
 * Markup container on a sheet, told when the sheet moves and asked whether it has a texture.
 */
using iGUI;
using UnityEngine;

public interface ISheetControl
{
    void OnSheetPositionUpdated();
    bool HasTexture();
}
