/*
 * Makes a toggle button act as a radio-style filter item with a localized caption. Clicks are
 * forwarded through onClick. The caption key is kept so the label is localized again whenever the
 * language changes.
 */
using aux;
using iGUI;
using System;
using TouchScript.Gestures;
using UnityEngine;
using Daltalia.Localization;

[RequireComponent(typeof(iGUIElement))]
public class MarkerRadioFilter : MonoBehaviour
{

    [SerializeField]
    iGUIToggleButtonController toggle;

    [SerializeField]
    iGUIElement pipka;

    [SerializeField]
    iGUILabel label;


    public event Action onClick;

    [System.NonSerialized]
    public iGUIElement container;
    string localizationKey;


    void Awake()
    {
        container = this.GetComponent<iGUIElement>();

        toggle.clickCallback2 += OnClick;
        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
    }

    private void HandleOnLanguageWasChanged()
    {
        SetCaptionKey(localizationKey);
    }

    void OnClick(iGUIToggleButtonController btn)
    {
        if (onClick != null)
            onClick();
    }

    public bool IsOn()
    {
        return toggle.On;
    }

    public void SetCaptionKey(string key)
    {
        localizationKey = key;

        var caption = Singleton<LocalizationImpl>.Instance.Localize(localizationKey);

        label.label.text = caption;
    }

    /// <summary>
    /// Sets only the visual state: the pipka element is enabled for the selected item and the
    /// toggle is set to match.
    /// </summary>
    public void Toggle(bool selected)
    {
        pipka.setEnabled(selected);
        toggle.SetState(selected);
    }
}
