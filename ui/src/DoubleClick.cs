/*
 * Detects a mouse double click with an enumerator that Update advances once per frame. It raises
 * onDoubleClick with the first click's screen position unless the click lands inside a visible
 * blocking container. The click state lives in the enumerator's locals, which Awake creates.
 */
using aux;
using UnityEngine;
using System.Collections;
using iGUI;

public class DoubleClick : MonoBehaviour 
{
	[SerializeField]
	System.Collections.Generic.List<iGUIElement> blockContainers;
	public System.Action<Vector2> onDoubleClick;
	
	IEnumerator edoubleClick;
	
	void Awake()
	{	
		edoubleClick = DoubleClickEnum();
	}
	
	void Update()
	{	
		edoubleClick.MoveNext();
	}
	
	IEnumerator DoubleClickEnum()
	{	
		// The squared distance means the second click must land within 40 pixels of the first, and
		// it avoids a square root.
		float doubleClickThresholdDistanceSqr = 1600;
		float doubleClickInterval  = 0.35f;
		Vector3 doubleClickOrigin = Vector3.zero;
		float firstClickTime = 0;
		while(true)
		{	
			if(Input.GetMouseButtonDown(0))
			{	
				// A press more than 0.35 s after the recorded first click starts a new pair.
				// Clicks at 1.0 s and 1.2 s form a double click; at 1.0 s and 1.5 s the second
				// click restarts the pair.
				if(Time.time - firstClickTime > doubleClickInterval)
				{	
					doubleClickOrigin = UnityHelpers.screenMousePosition;
					firstClickTime = Time.time;
				}else
				{	
					// Resetting to zero makes a third quick click start a new pair instead of
					// firing again.
					firstClickTime = 0;
					
					if((UnityHelpers.screenMousePosition - doubleClickOrigin).sqrMagnitude < doubleClickThresholdDistanceSqr)
					{	
						// Mouse y counts up from the bottom while GUI rects count down, so the
						// point is flipped before testing containers.
						Vector2 mouse = Screen2Gui(UnityHelpers.screenMousePosition);
						
						bool not_use = blockContainers.Exists(delegate (iGUIElement c) {
							return c!=null && iGUIHelper.IsVisible(c) && c.getAbsoluteRect().Contains(mouse);
						});
						
						if(!not_use && onDoubleClick != null)
						{	
							onDoubleClick(doubleClickOrigin);
						}
					}
				}
			}
			yield return null;
		}
	}
	
	Vector2 Screen2Gui(Vector3 mousePos)
	{	
		Vector2 res = mousePos;		
		res.y = Screen.height - res.y;		
		return res;
	}
}
