/*
 * Shared base for rows in the level list. Awake hooks the area button to the virtual
 * OnVisibilityClick and applies the unselected colors. Start copies Name into the name label, and
 * RefreshHeightLabel formats Height through Ruler. Select and Unselect swap the background and
 * text colors. Subclasses supply Height and Name.
 */
using UnityEngine;
using System.Collections;

public class LevelElementBase : MonoBehaviour {
    #region Prefab fields
    [SerializeField]
    private iGUI.iGUIPanel background;

    [SerializeField]
    protected iGUI.iGUILabel labelName;

    [SerializeField]
    protected iGUI.iGUILabel labelHeight;

    [SerializeField]
    protected iGUIButtonExtended areaButton;

    [SerializeField]
    private Color colorBackgroundSelected;

    [SerializeField]
    private Color colorBackgroundNormal = Color.white;

    [SerializeField]
    private Color colorTextNameNormal;

    [SerializeField]
    private Color colorTextHeightNormal;

    [SerializeField]
    private Color colorTextSelected;
    #endregion

    #region Fields
    protected string heightFormat = "0.00";
    #endregion

    #region Properties
    /// <summary>
    /// Subclasses can override this; the protected setter lets LevelElementCurrent store a height
    /// directly.
    /// </summary>
    public virtual float Height { get; protected set; }

    public virtual string Name { get; private set; }
    #endregion

    #region MonoBehaviour
    private void Awake() {
        if (areaButton != null) {
            areaButton.clickCallback += OnVisibilityClick;
        }
        // Every row starts with the unselected colors.
        Unselect();
    }

    private void Start () {
        // Name is read only once here, so a later change to Name does not reach the label.
        labelName.label.text = Name;
    }
    #endregion


    #region PublicMethods
    public void Select() {
        background.backgroundColor = colorBackgroundSelected;
        labelName.labelColor = colorTextSelected;
        labelHeight.labelColor = colorTextSelected;
    }

    public void Unselect() {
        background.backgroundColor = colorBackgroundNormal;
        labelName.labelColor = colorTextNameNormal;
        labelHeight.labelColor = colorTextHeightNormal;
    }

    public virtual void RefreshHeightLabel() {
        labelHeight.label.text = Ruler.GetDistanceTextWithSign(Height, Ruler.LabelMode.MAP);
    }
    #endregion

    #region public overrides
    protected virtual void OnVisibilityClick(iGUI.iGUIElement caller) {

    }

    protected virtual void OnAreaVisibilityClick(iGUI.iGUIElement caller) {
        Debug.LogError("OnAreaVisibilityClick");
    }


    #endregion

    #region Static interface
    /// <summary>
    /// Sorts by descending Height. For a at 3 and b at 0, 0.CompareTo(3) is -1, so the higher level
    /// comes first.
    /// </summary>
    public static int Comparer(LevelElementBase a, LevelElementBase b) {
        return b.Height.CompareTo(a.Height);
    }
    #endregion
}
