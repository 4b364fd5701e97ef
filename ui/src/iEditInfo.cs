/*
 * Edit info panel that toggles visibility and reports whether it is open.
 */
using UnityEngine;
using vim;
using iGUI;
using System.IO.Compression;
using aux;

public interface iEditInfo : IToggleVisibilty
{
    bool IsOpen();
}
