/*
 * Drives the look and click forwarding of a two-state toggle button. It keeps separate texture and
 * text colour sets for off and on; each time the base class applies a normal, hover or passive
 * style, it picks the set matching the current state and writes it to the panel background and
 * label colour. Clicks on the area, subscribed in Awake, go to clickCallback, clickCallback2 and
 * the onClick actions but never change the state. The state changes only through SetState, Toggle
 * or CurrentState, which restyle and raise stateChanged.
 */
using System;
using iGUI;
using ui.common;
using vim;
using UnityEngine;
using Color = UnityEngine.Color;

[ExecuteInEditMode]
public class iGUIToggleButtonController : iGUIStyleController
{
    [SerializeField]
    iGUIPanel panel;
    [SerializeField]
    iGUILabel label;

    /// <summary>
    /// One state's look: texture colours for the panel and a colour set for the label text.
    /// </summary>
    [Serializable]
    public class ToggleButtonColors
    {
        public TextureColorStyle textureStyle = new TextureColorStyle();
        public ColorSet textStyle = new ColorSet();
    }

    [SerializeField]
    ToggleButtonColors stateOff;
    [SerializeField]
    ToggleButtonColors stateOn;

    public iGUIAction[] onClick;
    [System.NonSerialized, HideInInspector]
    public iGUIEventCallback clickCallback;

    /// <summary>
    /// Serialized, so the starting state is kept with the scene.
    /// </summary>
    [SerializeField]
    bool _state;
    public bool On { get { return _state; } }

    #region callbacks
    /// <summary>
    /// The events wrap private delegates so that only this class can raise them.
    /// </summary>
    System.Action<iGUIToggleButtonController> _clickCallback2;
    public event System.Action<iGUIToggleButtonController> clickCallback2
    {
        add { _clickCallback2 += value; }
        remove { _clickCallback2 -= value; }
    }

    System.Action<bool> _stateChanged;
    public event System.Action<bool> stateChanged
    {
        add { _stateChanged += value; }
        remove { _stateChanged -= value; }
    }
    #endregion

    protected override void Awake()
    {
        base.Awake();

        // Only the panel is searched for among the children; label has no fallback and may stay
        // null, which SetStyle allows.
        if(panel == null)
        {
            panel = GetComponentInChildren<iGUIPanel>();
            if (panel == null)
            {
                Debug.LogError("no panel");
            }
        }

        // The look is applied before the click handler is attached.
        RefreshAppearence();

        area.clickCallback += OnClickAction;
    }

    /// <summary>
    /// Any value other than 1 means off; for example, 2 turns the toggle off.
    /// </summary>
    public int CurrentState
    {
        get { return On ? 1 : 0; }
        set { SetState(value == 1); }
    }

    public void Toggle()
    {
        SetState(!_state);
    }

    /// <summary>
    /// Setting the current state again does nothing, so stateChanged fires only on a real change.
    /// The restyle happens before the event, so handlers already see the new look.
    /// </summary>
    public void SetState(bool on)
    {
        if(_state != on)
        {
            _state = on;
            RefreshStyle();

            if (_stateChanged != null)
                _stateChanged(_state);
        }
    }

    void OnClickAction(iGUIElement caller)
    {
        if (clickCallback != null)
            clickCallback(caller);

        if (_clickCallback2 != null)
            _clickCallback2(this);

        // Entries that test false are skipped.
        foreach (var act in onClick)
            if (act)
                act.act(caller);
    }

    /// <summary>
    /// Every scheme writes identical colours to the off and on sets. OnWhite uses a separate
    /// default colour for text. None returns without restyling, and an unknown value skips the
    /// colour changes but still restyles.
    /// </summary>
    protected override void SetColorScheme(ColorSchemeEnum scheme)
    {
        switch (scheme)
        {
            case ColorSchemeEnum.OnGray:
                stateOff.textureStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                stateOn.textureStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                stateOff.textStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                stateOn.textStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                break;
            case ColorSchemeEnum.OnWhite:
                stateOff.textureStyle.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
                stateOn.textureStyle.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
                stateOff.textStyle.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
                stateOn.textStyle.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
                break;
            case ColorSchemeEnum.OnBlack:
                stateOff.textureStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                stateOn.textureStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                stateOff.textStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                stateOn.textStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                break;
            case ColorSchemeEnum.None:
                return;
            default:break;
        }

        RefreshStyle();
    }

    protected override void SetFontSheme(FontSchemeEnum scheme)
    {
        // Only the four listed fonts are handled; any other scheme leaves the label font as it is.
        if (fontScheme == FontSchemeEnum.None) return;
        switch (scheme)
        {
            case FontSchemeEnum.FontLight14:
                SetFont(label, FontsDef.RobotoLight, FontsDef.FontSize14);
                break;
            case FontSchemeEnum.FontBold14:
                SetFont(label, FontsDef.RobotoBold, FontsDef.FontSize14);
                break;
            case FontSchemeEnum.FontMedium14:
                SetFont(label, FontsDef.RobotoMedium, FontsDef.FontSize14);
                break;
            case FontSchemeEnum.FontRegular14:
                SetFont(label, FontsDef.RobotoRegular, FontsDef.FontSize14);
                break;
        }
    }

    protected override void SetNormalStyle()
    {
        base.SetNormalStyle();

        // The set is chosen from On at each call, so after SetState the next restyle switches
        // between the off and on looks.
        ToggleButtonColors currentStyle = On ? stateOn : stateOff;

        SetStyle(currentStyle.textureStyle.normalTexture, currentStyle.textureStyle.normalColor, currentStyle.textStyle.normalColor);
    }

    protected override void SetHoverStyle()
    {
        base.SetHoverStyle();

        ToggleButtonColors currentStyle = On ? stateOn : stateOff;

        SetStyle(currentStyle.textureStyle.hoverTexture, currentStyle.textureStyle.hoverColor, currentStyle.textStyle.hoverColor);
    }

    protected override void SetPassiveStyle()
    {
        base.SetPassiveStyle();

        ToggleButtonColors currentStyle = On ? stateOn : stateOff;

        SetStyle(currentStyle.textureStyle.passiveTexture, currentStyle.textureStyle.passiveColor, currentStyle.textStyle.passiveColor);
    }

    /// <summary>
    /// A null texture keeps the panel's previous background, and a missing label only skips the
    /// text colour.
    /// </summary>
    void SetStyle(Texture2D texture, Color texColor, Color labelColor)
    {
        panel.backgroundColor = texColor;

        if(texture != null)
            panel.style.normal.background = texture;

        if(label != null)
            label.labelColor = labelColor;
    }
}
