/*
 * A list row bound to one vim.LevelDef: its Name and Height come from that level, and a click on
 * the area button raises VisibilityButtonClicked with this row.
 */
using UnityEngine;
using System;

public class LevelElement : LevelElementBase {
    #region Events
    public event Action<LevelElement> VisibilityButtonClicked;
    #endregion

    #region Properties
    public vim.LevelDef level;
    #endregion

    #region Prefab Fields
    [SerializeField]
    public iGUI.iGUIElement container;
    #endregion

    #region Properties
    /// <summary>
    /// With no level assigned it returns 0 instead of throwing, so Comparer and RefreshHeightLabel
    /// still work.
    /// </summary>
    public override float Height {
        get {
            return level == null ? 0 : level.elevation;
        }
    }

    public override string Name {
        get {
            return level == null ? string.Empty : level.name;
        }
    }
    #endregion

    #region Constructors
    /// <summary>
    /// ListOfLevelsBuilder calls this right after instantiating the row, before the base Start
    /// copies Name into the label.
    /// </summary>
    public void Initialize(vim.LevelDef level) {
        this.level = level;
        RefreshHeightLabel();
    }
    #endregion

    #region OverridedMethods
    protected override void OnVisibilityClick(iGUI.iGUIElement caller) {
        if (VisibilityButtonClicked != null) {
            VisibilityButtonClicked(this);
        }
    }
    #endregion
}
