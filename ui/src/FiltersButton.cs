/*
 * Sets every listed panel's normal background to textureFull when ShowFullBackground gets true,
 * and to textureEmpty otherwise.
 */
using UnityEngine;
using System.Collections.Generic;

public class FiltersButton : MonoBehaviour
{
    [SerializeField] Texture2D textureFull;
    [SerializeField] Texture2D textureEmpty;
    [SerializeField] List<iGUI.iGUIPanel> backgrounds;
    
    public void ShowFullBackground(bool full)
    {
        var tex = full ? textureFull : textureEmpty;
        backgrounds.ForEach(bg => 
        {
            bg.style.normal.background = tex;
        });
    }
    
}
