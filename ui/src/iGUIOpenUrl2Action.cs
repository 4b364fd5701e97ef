/*
 * iGUI action that, when triggered, opens the URL held in its url field through
 * aux.UnityHelpers.OpenURL.
 */
using iGUI;
using iGUI.Tables;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Assertions;
using Vectrosity;
using Application = UnityEngine.Application;
using Button = UnityEngine.UI.Button;
using Toggle = UnityEngine.UI.Toggle;

public class iGUIOpenUrl2Action : iGUIAction
{
    public string url;

	public override void act (iGUIElement caller)
	{
		aux.UnityHelpers.OpenURL(url);
	}
}
