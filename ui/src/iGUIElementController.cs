/*
 * Sets the label and background colors and the label fonts of a button-like iGUI element from
 * serialized color and font schemes, and passes clicks on its area to several kinds of listener.
 * Awake runs the base setup, which finds the area and hooks its hover and passive events. It then
 * applies the schemes and subscribes to clicks. The base class's RefreshStyle picks the normal,
 * hover or passive style. The overrides here paint every listed label and background element with
 * the matching color from labelColors and backgroundColors.
 */
using System.Collections.Generic;
using iGUI;
using UnityEngine;
using System;
using Object = UnityEngine.Object;

[ExecuteInEditMode]
public class iGUIElementController : iGUIStyleController
{
    [SerializeField]
    private List<iGUILabel> labelElements = new List<iGUILabel>();

    [SerializeField]
    private List<iGUIElement> backgroundElements = new List<iGUIElement>();

    [SerializeField]
    public ColorSet labelColors = new ColorSet();

    [SerializeField]
    public ColorSet backgroundColors = new ColorSet();

    private iGUIElement _container;

    /// <summary>
    /// GetComponent finds the element on first read and the result is cached. It stays null if the
    /// object has no iGUIElement.
    /// </summary>
    public iGUIElement container
    {
        get
        {
            if (_container == null)
                _container = GetComponent<iGUIElement>();
            return _container;
        }
    }

    public iGUIAction[] onClick;

    [System.NonSerialized][HideInInspector]
    public iGUIEventCallback clickCallback;

    [HideInInspector]
    public event Action clickCallback2;

    protected override void Awake()
    {
        base.Awake();
        RefreshAppearence();
        if (area != null)
        {
            area.clickCallback += OnClickAction;
        }
    }

    /// <summary>
    /// Listeners run in a fixed order: clickCallback first, then clickCallback2, then each onClick
    /// action in array order. Null entries in onClick are skipped.
    /// </summary>
    private void OnClickAction(iGUIElement caller)
    {
        if (clickCallback != null) {
            clickCallback(caller);
        }

        if (clickCallback2 != null)
        {
            clickCallback2();
        }

        foreach (var action in onClick)
        {
            if (action != null) {
                action.act(caller);
            }
        }
    }

    /// <summary>
    /// None leaves both color sets unchanged and skips the restyle. Every other listed scheme fills
    /// the normal, hover and disabled colors and repaints at once. On white, labels use a separate
    /// default text color, while their hover and disabled colors match the background.
    /// </summary>
    protected override void SetColorScheme(ColorSchemeEnum scheme)
    {
        switch (scheme) {
            case ColorSchemeEnum.OnGray :
                labelColors.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                backgroundColors.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                break;
            case ColorSchemeEnum.OnWhite :
                labelColors.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
                backgroundColors.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
                break;
            case ColorSchemeEnum.OnBlack :
                labelColors.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                backgroundColors.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                break;
            case ColorSchemeEnum.None :
                return;
        }
        RefreshStyle();
    }

    protected override void SetFontSheme(FontSchemeEnum scheme)
    {
        // The check reads the serialized fontScheme field, not the argument, so nothing changes
        // while that field is None.
        if(fontScheme!=FontSchemeEnum.None)
        {
            switch (scheme) {
                case FontSchemeEnum.FontLight14:
                    labelElements.ForEach(label => SetFont(label, FontsDef.RobotoLight, FontsDef.FontSize14));
                    break;
                case FontSchemeEnum.FontBold14:
                    labelElements.ForEach(label => SetFont(label, FontsDef.RobotoBold, FontsDef.FontSize14));
                    break;
                case FontSchemeEnum.FontMedium14:
                    labelElements.ForEach(label => SetFont(label, FontsDef.RobotoMedium, FontsDef.FontSize14));
                    break;
                case FontSchemeEnum.FontRegular14:
                    labelElements.ForEach(label => SetFont(label, FontsDef.RobotoRegular, FontsDef.FontSize14));
                    break;
                // A scheme without a case here only logs a warning and leaves the label fonts
                // untouched.
                default:
                    Debug.LogWarning("unknown font");
                    break;
            }
        }
    }

    protected override void SetNormalStyle()
    {
        base.SetNormalStyle();
        SetStyle(labelColors.normalColor, backgroundColors.normalColor);
    }

    protected override void SetHoverStyle()
    {
        base.SetHoverStyle();
        SetStyle(labelColors.hoverColor, backgroundColors.hoverColor);
    }

    protected override void SetPassiveStyle()
    {
        base.SetPassiveStyle();
        SetStyle(labelColors.passiveColor, backgroundColors.passiveColor);
    }

    private void SetStyle(Color lableColor, Color backgroundColor)
    {
        labelElements.ForEach(e => e.labelColor = lableColor);
        backgroundElements.ForEach(e => e.backgroundColor = backgroundColor);
    }
}
