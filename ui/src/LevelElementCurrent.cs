/*
 * A list row labelled "Current". SetHeight stores its height directly instead of reading a level,
 * and it raises its own VisibilityButtonClicked when clicked.
 */
using UnityEngine;
using System;

public class LevelElementCurrent : LevelElementBase {
    #region Events
    public event Action<LevelElementCurrent> VisibilityButtonClicked;
    #endregion

    #region Properties
    public override string Name {
        get {
            return "Current";
        }
    }
    #endregion

    #region OverridesBase
    protected override void OnVisibilityClick(iGUI.iGUIElement caller) {
        if (VisibilityButtonClicked != null) {
            VisibilityButtonClicked(this);
        }
    }
    #endregion

    #region CurrentLevelElement
    /// <summary>
    /// The label is redrawn at once, so the shown height matches every call.
    /// </summary>
    public void SetHeight(float height) {
        Height = height;
        RefreshHeightLabel();
    }
    #endregion
}
