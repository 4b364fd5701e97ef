/*
 * Click event data with controller index, flags and pad coordinates, plus the delegate that
 * handles it.
 */
using UnityEngine;
using aux;
using iGUI;
using vim;

public struct ClickedEventArgs
{
    public uint controllerIndex;
    public uint flags;
    public float padX;
    public float padY;
}

public delegate void ClickedEventHandler(object sender, ClickedEventArgs e);
