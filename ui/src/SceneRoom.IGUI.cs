/*
 * Holds references to a room entry's container, icon panel and label.
 */
using UnityEngine;

public class SceneRoom : MonoBehaviour {
    public iGUI.iGUIElement container;
    public iGUI.iGUIPanel icon;
    public iGUI.iGUILabel label;
}
