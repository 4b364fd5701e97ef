/*
 * At startup, activates the listed controller objects and creates the touch input instance when on
 * a touchable platform or when debugMouse is set. It creates the input system instance on every
 * platform except Android and iPhone players.
 */
using UnityEngine;

//Assign all UI controllers to this node.
public class InputmodeSelector : MonoBehaviour 
{	
	public static InputmodeSelector Instance { get { return aux.Singleton<InputmodeSelector>.Instance; } }
	public bool debugMouse;
		
	public GameObject[] controllers;
	
	void Awake()
	{	
		if(TouchInput.TouchablePlatform || debugMouse)
		{	
			if(controllers != null && controllers.Length > 0)
			{
				foreach (GameObject go in controllers)
				{	
					go.SetActive(true);
				}
			}else
			{	
				// With no controllers listed, this selector deactivates its own object, but the
				// touch instance is still created below.
				gameObject.SetActive(false);
			}
			
			TouchInput.CreateInstance();
		}
		
		if(Application.platform != RuntimePlatform.Android && Application.platform != RuntimePlatform.IPhonePlayer)
		{	
			InputSystem.CreateInstance();
		}
	}
}
