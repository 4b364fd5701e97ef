/*
 * A Text that keeps the raw string it was given and, if enabled and while playing, shows the
 * localized form, re-localizing it when the language changes. Setting text records the raw value,
 * localizes it and raises OnTextWasChanged only when the shown string changes. Awake localizes
 * text set in the inspector unless the setter already ran, then subscribes to language changes,
 * and OnDestroy unsubscribes. The ShortenTextHere override trims overflowing text so it ends with
 * "...".
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Daltalia.Localization;

public class ZText : Text
{
    [SerializeField]
    private bool _localize = true;
    [SerializeField]
    private bool dotsOnTruncation = true;

    /// <summary>
    /// Raw source string; language changes re-localize from it rather than from the shown text.
    /// </summary>
    [NonSerialized]
    private string _fullNotLocalizedText = string.Empty;
    private static LocalizationImpl _localizer = null;

    /// <summary>
    /// Set by the setter so that Awake, if it runs later, does not localize already localized text
    /// a second time.
    /// </summary>
    [NonSerialized]
    private bool currentTextIsLocalized = false;
    [NonSerialized]
    private bool subscibedForLocalizationChange = false;

    public event System.Action OnTextWasChanged;

    [ContextMenu("Add tooltip")]
    void AddTooltip()
    {
        gameObject.AddComponent<TooltipOnText>();
    }

    private static LocalizationImpl localizer
    {
        get
        {
            if (_localizer == null)
            {
                _localizer = aux.Singleton<LocalizationImpl>.Instance;
            }
            return _localizer;
        }
    }

    private bool doLocalize
    {
        get
        {
            // Outside play mode the raw text is shown.
            return _localize && Application.isPlaying;
        }
    }

    public override string text
    {
        get
        {
            return base.text;
        }
        set
        {
            _fullNotLocalizedText = value;
            if (doLocalize)
            {
                value = localizer.Localize(_fullNotLocalizedText);
                currentTextIsLocalized = true;
            }
            // Compared after localization, so setting the same key again raises no event.
            if (base.text == value)
            {
                return;
            }
            base.text = value;
            if (OnTextWasChanged != null)
            {
                OnTextWasChanged();
            }
        }
    }

    protected override void Awake()
    {
        if (doLocalize)
        {
            if(!currentTextIsLocalized)
            {
                _fullNotLocalizedText = base.text;
                base.text = localizer.Localize(_fullNotLocalizedText);
                currentTextIsLocalized = true;
            }
            localizer.OnLanguageWasChanged += HandleOnLanguageWasChanged;
            subscibedForLocalizationChange = true;
        }
        base.Awake();
    }

    protected override void OnDestroy()
    {
        if(subscibedForLocalizationChange && localizer != null)
        {
            localizer.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
        }
        base.OnDestroy();
    }

    private void HandleOnLanguageWasChanged()
    {
        if (doLocalize)
        {
            // Writes base.text directly, so a language switch does not raise OnTextWasChanged.
            base.text = localizer.Localize(_fullNotLocalizedText);
        }
    }

    #region Shortener

    private const int takeCharsToCheck = 2;
    private const string pShortener = "...";

    protected override void ShortenTextHere(TextGenerationSettings settings) { IsShorten = ShortenText(settings); }
    public bool IsShorten { get; private set; }

    /// <summary>
    /// Length of the last shortened text, used as a starting guess; with the initial value, the
    /// shortcut runs only for texts longer than 10002 characters.
    /// </summary>
    private int lastShortenLen = 10000;

    /// <returns>false if text was not shortened</returns>
    private bool ShortenText(TextGenerationSettings settings) {
        if (!dotsOnTruncation) return false;
        // All characters fit, so nothing is shortened.
        if (cachedTextGenerator.characterCountVisible == text.Length) return false;
        string fixedText = text;

        // Tries the last fitting length plus two. If 30 characters fit last time, the first 32
        // plus "..." are laid out, and if that does not fit, trimming starts from those 32 instead
        // of from the full text.
        int takeChars = lastShortenLen + takeCharsToCheck;
        if (text.Length > takeChars) {
            string sFixed = text.Substring(0, takeChars);
            cachedTextGenerator.Populate(sFixed + pShortener, settings);
            // if doesn't fit
            if (cachedTextGenerator.characterCountVisible < sFixed.Length + pShortener.Length) {
                fixedText = sFixed;
            }
        }
        
        int maxloopBreak = 0;
        // Drops one character per pass and lays the text out again until it and the dots are all
        // visible, with 400 passes as a cap; an empty remainder lays out nothing.
        while (cachedTextGenerator.characterCountVisible < fixedText.Length + pShortener.Length) {
            maxloopBreak++;
            if (maxloopBreak > 400) {
                Debug.LogError("maxloopBreak");
                break;
            }
            if (fixedText.Length <= 0) {
                cachedTextGenerator.Populate(string.Empty, settings);
                break;
            } else {
                fixedText = fixedText.Substring(0, fixedText.Length - 1);
            }
            cachedTextGenerator.Populate(fixedText + pShortener, settings);
        }

        lastShortenLen = fixedText.Length;

        if (maxloopBreak > 20)
        {
            Debug.LogWarning("longs steps count: " +maxloopBreak + " lastShortenLen: " + lastShortenLen);
        }

        return true;
    }
    #endregion
}
