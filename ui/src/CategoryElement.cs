/*
 * Base component that holds the title, the layer flag, the rectangle and the iGUI holder shared by
 * category list rows.
 */
using UnityEngine;
using iGUI;

public class CategoryElement:MonoBehaviour
{
    #region Properties
    public string Title { get; protected set; }
    public bool IsLayer { get; protected set; }
    public Rect Position { get; set; }
    public iGUIElement Holder { get; protected set; }
    #endregion
}
