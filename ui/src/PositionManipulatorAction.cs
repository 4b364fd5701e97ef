/*
 * Each frame while the ManipulatorBase on this object is active, sends its axes synchronously as a
 * MovementAxesChange event. Nothing is sent while it is inactive.
 */
using UnityEngine;

//Fly around manipulator
[RequireComponent(typeof(ManipulatorBase))]
public class PositionManipulatorAction : MonoBehaviour 
{	
	ManipulatorBase manipulatorUI;
	
	void Awake()
	{	
		manipulatorUI = GetComponent<ManipulatorBase>();
	}
	
	void Update()
	{	
		if(manipulatorUI.Activated)
		{	
			MovementAxesChange args = new MovementAxesChange()
			{
				stateAxes = manipulatorUI.Axes
			};
			
			Events.CallSync(args);
		}
	}
}
