/*
 * A click toggles the minimap's right panel. Every frame, the owning toggle button's state is set
 * to 1 while that panel is open and to 0 while it is closed.
 */
using UnityEngine;
using iGUI;
using aux;

public class iGUIActionTogglePanel : iGUIAction {
    private iGUIToggleButton owner;

    public override void init(iGUIElement caller) {
        owner = caller as iGUIToggleButton;

        if (owner == null) {
            DebugConsole.LogError("Invalid owner: {0}", caller);
        }
    }

    void Update() {
        owner.CurrentState = Singleton<iGUIMinimap>.Instance.IsRightPanelOpen() ? 1 : 0;
    }

    public override void act(iGUIElement caller) {
        Singleton<iGUIMinimap>.Instance.ToggleRightPanel();
    }
}
