using UnityEngine;
using System.Collections.Generic;

public class MultiTouchEventArgs : System.EventArgs 
{
	public List<TouchInput.Touch> TouchPoints;

	public MultiTouchEventArgs (List<TouchInput.Touch> touchPoints)
	{
		// The list reference is stored as is, so later changes to that list show through these
		// args.
		TouchPoints = touchPoints;
	}
}
