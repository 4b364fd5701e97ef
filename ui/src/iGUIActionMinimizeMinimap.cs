/*
 * Leaves the map screen by reverting the feature state. The action does nothing unless the map
 * screen is current.
 */
using UnityEngine;
using iGUI;
using aux;
using application.logic;

public class iGUIActionMinimizeMinimap : iGUIAction {
	public override void act(iGUIElement caller) {
		if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN) {
			Singleton<FeaturesController>.Instance.RevertState();
		}
	}
}
