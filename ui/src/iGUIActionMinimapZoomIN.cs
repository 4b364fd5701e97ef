/*
 * Zooms the minimap in through the iGUIMinimap singleton.
 */
using UnityEngine;
using iGUI;
using aux;

public class iGUIActionMinimapZoomIN : iGUIAction {
	public override void act(iGUIElement caller) {
        Singleton<iGUIMinimap>.Instance.ZoomIN();
	}
}
