/*
 * Subscribes an empty click handler to a sibling Area, when one exists.
 */
using UnityEngine;

public class ForceAreaEventHandler:MonoBehaviour {

	// Use this for initialization
	void Start () 
	{
		var area = GetComponent<ui.common.Area> ();
		if (area) 
			area.clickCallback += dumpEventHandler;
	}
	
	void dumpEventHandler()
	{}
}
