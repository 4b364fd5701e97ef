using UnityEngine;
using vim;
using vim.Unit;
using iGUI;
using vim.Measurement;
using System.IO.Compression;
using aux;

/// <summary>
/// Adds IsOpen to the ToggleVisible switch inherited from IToggleVisibilty.
/// </summary>
public interface iEditInfo : IToggleVisibilty
{
    bool IsOpen();
}
