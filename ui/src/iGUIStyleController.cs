/*
 * Base class for iGUI elements whose look follows the state of an area button. If no area is
 * assigned, Awake looks for one among the children. It then hooks the area's passive, activate,
 * hover, hot and mouse-up events, each of which leads to RefreshStyle or a direct style call.
 * Subclasses override the empty style and scheme hooks to do the painting.
 */
using iGUI;
using UnityEngine;

[ExecuteInEditMode]
public class iGUIStyleController : MonoBehaviour
{
    [SerializeField]
    public iGUIAreaButton area;

    [SerializeField]
    public ColorSchemeEnum currentScheme;

    [SerializeField]
    protected FontSchemeEnum fontScheme;

    [SerializeField]
    private bool refresh;

    protected virtual void Awake()
    {
        if (area == null) {
            area = GetComponentInChildren<iGUIAreaButton>();
        }

        if (area != null) {
            area.onBecomePassiveCallback += OnBecomePassive;
            area.onActivatedCallback += OnActivated;
            area.mouseOverCallback += MouseOver;
            area.mouseOutCallback += MouseOut;
            area.onHot += OnBecomeHot;
            area.onMouseUp += OnMouseUp;
        }
    }

    private void OnDisable()
    {
        RefreshStyle();
    }

    /// <summary>
    /// Without an area, setting Passive paints the style directly, and reading it always returns
    /// false.
    /// </summary>
    public bool Passive
    {
        get { return area != null && area.Passive; }
        set
        {
            if (area != null) {
                area.Passive = value;
            }
            else {
                if (value) {
                    SetPassiveStyle();
                }
                else {
                    SetNormalStyle();
                }
            }
        }
    }

    /// <summary>
    /// Fonts are applied before colors, and then the style for the current state is painted.
    /// </summary>
    public void RefreshAppearence() {
        SetFontSheme(fontScheme);
        SetColorScheme(currentScheme);
        RefreshStyle();
    }

    protected virtual void SetNormalStyle()
    {
    }

    protected virtual void SetHoverStyle()
    {
    }

    protected virtual void SetPassiveStyle()
    {
    }

    protected virtual void SetFontSheme(FontSchemeEnum sheme)
    {
    }

    protected virtual void SetColorScheme(ColorSchemeEnum sheme)
    {
    }

    public void Apply()
    {
        RefreshStyle();
    }

    /// <summary>
    /// Passive takes priority over hover, and hover over normal. With no area, only the normal
    /// style is applied.
    /// </summary>
    protected void RefreshStyle()
    {
        if (area == null) {
            SetNormalStyle();
            return;
        }

        if (Passive) {
            SetPassiveStyle();
        }
        else if(area.isMouseOver){
            SetHoverStyle();
        }
        else {
            SetNormalStyle();
        }
    }

    protected void SetFont(iGUILabel label, Font font, int size) {
        label.style.font = font;
        label.style.fontSize = size;
    }

    private void OnBecomePassive(iGUIElement caller)
    {
        RefreshStyle();
    }

    private void OnActivated(iGUIElement caller)
    {
        RefreshStyle();
    }

    /// <summary>
    /// Hover changes are ignored while the area is passive, so the passive look is not overwritten.
    /// </summary>
    private void MouseOver(iGUIElement caller)
    {
        if(area.Passive)
            return;

        RefreshStyle();
    }
    private void MouseOut(iGUIElement caller)
    {
        if(area.Passive)
            return;

        RefreshStyle();
    }
    /// <summary>
    /// A press forces the hover style without going through RefreshStyle.
    /// </summary>
    private void OnBecomeHot(iGUIElement caller)
    {
        if(area.Passive)
            return;

        SetHoverStyle();
    }

    private void OnMouseUp(iGUIElement caller)
    {
        if(area.Passive)
            return;

        // If the area is no longer visible after the click, the normal style is applied instead of
        // rechecking hover.
        if (!iGUIHelper.IsVisible(area))
        {
            SetNormalStyle();
            return;
        }

        RefreshStyle();
    }
}
