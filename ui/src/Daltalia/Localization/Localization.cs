/*
 * Contract for switching the UI language by name, listing the available languages, and translating
 * technical tokens, with CanLocalize to check a token first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltalia.Localization
{
    public interface Localization
    {
        event Action OnLanguageWasChanged;
        Language CurrentLanguage { get; }

        bool SetCurrentLanguage(String lang);
        IEnumerable<String> GetLanguagesList();

        String Localize(String techToken);
        bool CanLocalize(String techToken);
    }
}
