/*
 * A button that toggles between two states, drawing styleData for state 0 and styleData2 for state
 * 1. Each click raises the Toggle event, whose onToggle actions are registered in afterInit. When
 * enableClickCallback is set, the click then flips CurrentState and restyles the button.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

public class iGUIToggleButtonExtented : iGUIButtonExtended
{	
	private static readonly int hash = "iGUIToggleButtonExtented".GetHashCode();
	
	/// <summary>
	/// Different style for "Toggle" state.
	/// </summary>	
	public ButtonStyle styleData2;
	
	public bool enableClickCallback = true;
	
	/// <summary>
	/// Event "Toggle" handlers.
	/// </summary>
	public iGUIAction [] onToggle = new iGUIAction[0];

    private int _currentState;
    
    [NonSerialized]
    [HideInInspector]
    public iGUIEventCallback toggleCallback;

	protected override void Awake() 
	{
		base.Awake();
		
		id = GUIUtility.GetControlID(hash, FocusType.Passive);

		clickCallback += clickCallbackImplemetation;
		
		UpdateStyle();
	}

	public int CurrentState
	{
		get
		{ 
			return _currentState;
		}
		set
		{
			if(_currentState == value)
				return;
			
			_currentState = value;
			UpdateStyle();	
		}
	}
	
	
	private void clickCallbackImplemetation(iGUIElement caller) 
	{
		// The event fires before the enableClickCallback check, so handlers run even when the
		// state does not flip.
		triggerEvent("Toggle");
		
		if (!enableClickCallback)
			return;

		// States outside 0..1, set through CurrentState, are left unchanged by clicks and draw
		// with styleData.
		if(CurrentState < 0 || 1 < CurrentState)
			return;

		CurrentState = (CurrentState + 1) % 2;
	}
	
	protected override void UpdateStyle()
	{
		ButtonStyle style = ((CurrentState == 1)? this.styleData2 : this.styleData);
		
		UpdateStyle(style);
	}
	
	public override List<string> getEventNames ()
	{
		base.getEventNames();
		
		eventNames.Add("Toggle");
		
		return eventNames;
	}
	
	protected override void afterInit()
	{
		base.initActions(onToggle);
	}
}
