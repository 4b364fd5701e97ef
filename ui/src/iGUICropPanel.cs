/*
 * Draws the panel's content inside a GUI group at cropRect, so the content is offset and clipped
 * to that rectangle.
 */
using UnityEngine;
using iGUI;

public class iGUICropPanel : iGUIPanel {
    public Rect cropRect;

    protected override void beforeDraw() {
        base.beforeDraw();
        GUI.BeginGroup(cropRect);
    }

    protected override void afterDraw() {
        base.afterDraw();
        GUI.EndGroup();
    }
}
