/*
 * Keeps hidden references to GUI elements and exposes the latest awakened component statically.
 */
using UnityEngine;

public class iGUICode_Test : MonoBehaviour
{
    [HideInInspector]
    public iGUI.iGUITextarea textarea1;
    [HideInInspector]
    public iGUI.iGUILabel label1;
	[HideInInspector]
	public ui.text.MultilineField uitextMultilineField1;
	[HideInInspector]
	public ui.common.Element uicommonElement1;
	[HideInInspector]
	public iGUI.iGUIRoot root1;

	static iGUICode_Test instance;

	void Awake()
	{
		instance = this;
	}

	/// <summary>
	/// Returns null before any Awake runs; each later Awake replaces it.
	/// </summary>
	public static iGUICode_Test getInstance()
	{
		return instance;
	}
}
