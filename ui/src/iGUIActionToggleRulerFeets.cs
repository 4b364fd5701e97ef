#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;

public class iGUIActionToggleRulerFeets : iGUI.iGUIAction
{
    private iGUIToggleButton owner;

    public override void act(iGUI.iGUIElement caller)
    {
    }

    /// <summary>
    /// Only captures the owning toggle. A caller of another type is logged and leaves owner null,
    /// and act does nothing.
    /// </summary>
    public override void init(iGUI.iGUIElement caller)
    {
        this.owner = caller as iGUIToggleButton;
        if (null == this.owner)
        {
            DebugConsole.LogError("Invalid owner: {0}", caller);
            return;
        }
    }
}
