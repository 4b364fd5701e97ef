/*
 * Marker info item that shows either one given text or a "multiple" label, never both at once, and
 * lets callers make its edit button passive.
 */
using UnityEngine;
using iGUI;
using ui.common;

public class GuiMarkerInfoToggle : MonoBehaviour {	
	[SerializeField] iGUILabel multiple,current;
	[System.NonSerialized] public iGUIElement background;	
	public ui.common.Element editButton;
	
	void Awake()
	{
		background = GetComponent<iGUIElement>();
	}
	
	public void ShowMultiple()
	{
		current.setEnabled(false);
		    multiple.setEnabled(true);		
	}
	
	public void SetTex(string text)
	{
		    current.label.text = text;
		current.setEnabled(true);	
		multiple.setEnabled(false);		
	}

	public bool Passive { set{editButton.Passive = value;} }
}
