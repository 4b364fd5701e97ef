/*
 * Translates every non-empty iGUI label under this object, except those marked with
 * DontLocalizeThisLabel, and translates them again whenever the language changes. Start stores
 * each label's original text as its key. The change handler looks each key up and replaces the
 * text only where a translation exists.
 */
using System.Collections.Generic;
using UnityEngine;
using Daltalia.Localization;

public class AllLabelsLocalizier : MonoBehaviour 
{
	public iGUI.iGUILabel[] labels;
	string[] keys;

    private void Start()
    {
		labels = GetComponentsInChildren<iGUI.iGUILabel> ();

		List<iGUI.iGUILabel> tmpList = new List<iGUI.iGUILabel> ();
		foreach (var label in labels) {
			if (string.IsNullOrEmpty (label.label.text))
				continue;
			if (label.gameObject.GetComponent<DontLocalizeThisLabel> () != null)
				continue;

			tmpList.Add (label);
		}
		labels = tmpList.ToArray ();

		if (labels == null || labels.Length == 0)
			return;

		// Keys keep the untranslated text, so a later language switch starts from the original
		// rather than from the previous translation.
		keys = new string[labels.Length];
		for (int i = 0; i < labels.Length; i++) {
			keys[i] = labels[i].label.text;
		}

		aux.Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += InstanceOnLanguageChanged;
		InstanceOnLanguageChanged ();
    }

    void InstanceOnLanguageChanged ()
    {
        for (int i = 0; i < labels.Length; i++)
        {
			if (aux.Singleton<LocalizationImpl>.Instance.CanLocalize(keys [i]))
			{
				labels[i].label.text = aux.Singleton<LocalizationImpl>.Instance.Localize(keys[i]);
			}
		}
    }    
}
