/*
 * Draws the iGUI root inside the VR GUI pass, then draws each enabled element in postDrawLayers
 * after it, so those elements land on top. The mouse cursor is hidden when the GUI accepts mouse
 * input.
 */
using System;
using System.Linq;

using UnityEngine;

using iGUI;

public class ViewerVRGUI : VRGUI
{
    public iGUIElement[] postDrawLayers;
    public override void Start()
    {
        base.Start();

        if (acceptMouse)
        {
            Cursor.visible = false;
        }
    }

    public override void OnVRGUI ()
	{
		iGUIRoot root=iGUIRoot.instance;

		if (root != null)
		{
			root.SendMessage("OnGUI");									
            if (postDrawLayers.Count() > 0)
            {
                foreach (iGUIElement element in postDrawLayers)
                {
                    if (element.enabled)
                    {
                        element.SendMessage("draw");
                    }
               
                }
            }
		}
	}
    
}
