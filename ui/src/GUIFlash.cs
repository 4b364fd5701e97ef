/*
 * Flashes the attached panel: over three frames its background alpha steps through 0.7, 0.9 and
 * 0.6, and then the panel is hidden. Show is ignored while this component is disabled.
 */
using System.Collections;
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIPanel))]
public class GUIFlash : MonoBehaviour
{
	[System.NonSerialized]
	private iGUIPanel flash;

	void Awake()
	{
		flash = GetComponent<iGUIPanel>();
	}

	public void Show()
	{
		if (enabled == false)
			return;

		StartCoroutine(FlashCoroutine());
	}

	IEnumerator FlashCoroutine()
	{
		flash.enabled = true;

		flash.backgroundColor.a = 0.7f;
		yield return null;

		flash.backgroundColor.a = 0.9f;
		yield return null;

		flash.backgroundColor.a = 0.6f;
		yield return null;

		flash.backgroundColor.a = 0.3f;
		flash.enabled = false;
	}
}
