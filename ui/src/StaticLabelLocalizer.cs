/*
 * Translates the element's label text once, in Start, passing the element's full name as the
 * element id. Later language changes do not update it.
 */
using UnityEngine;
using Daltalia.Localization;
using iGUI;

[RequireComponent(typeof(iGUIElement))]
public class StaticLabelLocalizer : MonoBehaviour {

	[SerializeField]
	iGUIElement elem = null;

	void Start () {

		if (elem == null)
			elem = GetComponent<iGUI.iGUIElement>();

		if (elem != null)
			elem.label.text = aux.Singleton<LocalizationImpl>.Instance.Localize(elem.label.text, iGUIHelper.FullName(elem));	
	}
}
