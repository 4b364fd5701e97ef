/*
 * Two-state layer over MultistateButton: state 1 means on, and any other state counts as off.
 */
using UnityEngine;

namespace ui.common
{
	public class ToggleButton : MultistateButton
	{
		public void On()
		{
			CurrentState = 1;	
		}
		
		public void Off()
		{
			CurrentState = 0;
		}
		
		public void Toggle()
		{
			if(IsOn)
				Off();
			else
				On();
		}
		
		public bool IsOn
		{
			get
			{
				return CurrentState == 1;	
			}	
		}
		
		public bool IsOff
		{
			get
			{
				return !IsOn;	
			}	
		}
	}
}
