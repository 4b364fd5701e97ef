/*
 * Lets a remote panel drive the camera rig over OSC. Awake takes the IglooSpoutCamera singleton
 * and opens an input port 9007 and an output port 9001. Start maps incoming addresses to handlers
 * that set the field of view, sleep and, when the camera is an IglooSpoutCamera3D, the 3D options.
 * Every sendMessageInterval seconds, Update sends the current invert, 3D and sleep states back
 * out.
 */
using UnityEngine;

public class IglooCameraController : MonoBehaviour {

	private IglooCamera iglooCamera;
	private OscIn oscIn;
	private OscOut oscOut;
	public float sendMessageInterval = 3f;
	private float sendMessageTimer = 0f;

	private Camera mainCamera;

	private static IglooCameraController instance;

	/// <summary>
	/// The lookup is made on first access and cached in the static field. It returns null if the
	/// scene has no controller.
	/// </summary>
	public static IglooCameraController Instance{
		get  {
			if (instance == null) {
				instance=FindObjectOfType<IglooCameraController>();
			}
			return instance;
		}
	}

	void Awake ()
	{	
		Debug.Log("Stand Alone Windows");		
		// The 3D handlers below act only when this reference is an IglooSpoutCamera3D; otherwise
		// they do nothing.
		iglooCamera = IglooSpoutCamera.Instance;
		mainCamera = Camera.main;
		
		oscIn = OscSimplUtils.Open (9007, oscIn, this.gameObject);
		oscOut = OscSimplUtils.Open(9001, oscOut, this.gameObject);
	}

	void Start ()
	{
		// Mapping is done in Start, after Awake has opened oscIn.
		oscIn.Map ("/camera/standardFOV", setFOVStandard);
		oscIn.Map ("/camera/wideFOV", setFOVWide);		
		oscIn.Map ("/gameEngine/3D/separation", set3dSeparation);
		oscIn.Map ("/gameEngine/3D/lensShift", set3dLensShift);
		oscIn.Map ("/gameEngine/3D/enabled", set3dEnabled);
		oscIn.Map ("/gameEngine/3D/invert", set3dInvert);	
		oscIn.Map ("/unity/sleep", setSleep);
	}

	void Update ()
	{		
		
		sendMessageTimer += Time.deltaTime;

		// With the default interval of 3 seconds, the three states go out together about every 3
		// seconds, and the timer is then reset to zero.
		if (sendMessageTimer >= sendMessageInterval) {
			send3DInvertState ();
			send3DState ();
			sendSleepState ();
			sendMessageTimer = 0.0f;
		}

	}

	public void setFOV (IglooCamera.IglooFieldOfView fov)
	{
		if (iglooCamera != null) {
			iglooCamera.fieldOfViewSet (fov);
			Debug.Log ("IglooCameraControl - Igloo Camera FOV set to: " + fov);
		}		
	}

	void setFOVStandard (OscMessage message)
	{
		Debug.Log (message);
		// The first argument is read as a float. Only the value 1 changes the FOV, so 0 is
		// ignored.
		if (((float)message.args [0]) == 1) {
			setFOV (IglooCamera.IglooFieldOfView.Standard);
		}		
	}

	void setFOVWide (OscMessage message)
	{
		Debug.Log (message);		
		if (((float)message.args [0]) == 1) {
			setFOV (IglooCamera.IglooFieldOfView.Wide);
		}						
	}

	void setSleep (OscMessage message)
	{
		Debug.Log (message);

		if (iglooCamera != null) {			

			// A value of 1 puts the rig to sleep, turns off the main camera and stops game time,
			// while 0 undoes all three. Other values, or a null camera, leave everything
			// unchanged.
			if (((float)message.args [0]) == 1) {
				iglooCamera.IsSleep = true;
				mainCamera.enabled = false;
				Time.timeScale = 0f;
			} else if (((float)message.args [0]) == 0) {
				iglooCamera.IsSleep = false;
				mainCamera.enabled = true;
				Time.timeScale = 1f;
			}
		}


		
	}

	void toggle3dState ()
	{
		
		if (iglooCamera is IglooSpoutCamera3D) {
			IglooSpoutCamera3D IglooSpoutCamera3D = (IglooSpoutCamera3D)iglooCamera;
			IglooSpoutCamera3D.set3dEnabled (!IglooSpoutCamera3D.CameraControl3D.is3dEnabled);
		}				
	}

	void set3dEnabled (OscMessage message)
	{
		Debug.Log (message);
		
		// Any value other than 1 disables 3D.
		bool state = ((float)message.args [0]) == 1 ? true : false;
		
		if (iglooCamera is IglooSpoutCamera3D) {

			IglooSpoutCamera3D ISC3 = (IglooSpoutCamera3D)iglooCamera;
			ISC3.set3dEnabled (state);
		}				
	}

	public void set3DEnabled(bool state){

		if (iglooCamera is IglooSpoutCamera3D) {
			
			IglooSpoutCamera3D ISC3 = (IglooSpoutCamera3D)iglooCamera;
			ISC3.set3dEnabled (state);
		}	
	}

	void set3dSeparation (OscMessage message)
	{
		Debug.Log (message);
		
		if (iglooCamera is IglooSpoutCamera3D) {

			IglooSpoutCamera3D ISC3 = (IglooSpoutCamera3D)iglooCamera;
			ISC3.set3dSeparation ((float)message.args [0]);
		}		
	}

	void set3dLensShift (OscMessage message)
	{
		Debug.Log (message);
		
		if (iglooCamera is IglooSpoutCamera3D) {

			IglooSpoutCamera3D ISC3 = (IglooSpoutCamera3D)iglooCamera;
			ISC3.set3dLensShift ((float)message.args [0]);
		}		
	}

	void set3dInvert (OscMessage message)
	{
		// Only a value of 1 flips the inversion; each such message toggles it again.
		if (((float)message.args [0]) == 1) {

			if (iglooCamera is IglooSpoutCamera3D) {
			
				IglooSpoutCamera3D ISC3 = (IglooSpoutCamera3D)iglooCamera;
			
				ISC3.set3dInvert ();
			}
		}
	}


	void send3DState ()
	{
		if (iglooCamera is IglooSpoutCamera3D) {

			IglooSpoutCamera3D ISC3 = (IglooSpoutCamera3D)iglooCamera;
			int state = ISC3.CameraControl3D.is3dEnabled ? 1 : 0;				

			string makeAddress = "/3D/GE3DEnabled";
			
			Debug.Log ("Sending OSC message using, OSC Address - " + " " + makeAddress + " " + " Value: " + state);
			oscOut.Send (makeAddress, state);
			
		}
		
	}
	
		
	void send3DInvertState ()
	{						
		if (iglooCamera is IglooSpoutCamera3D) {

			IglooSpoutCamera3D ISC3 = (IglooSpoutCamera3D)iglooCamera;
			int state = ISC3.CameraControl3D.isInverted ? 1 : 0;
			
			string makeAddress = "/3D/inverted";
			
			Debug.Log ("Sending OSC message using, OSC Address - " + " " + makeAddress + " " + " Value: " + state);
			oscOut.Send (makeAddress, state);			
		}		
	}

	void sendSleepState ()
	{									
		int state = iglooCamera.IsSleep ? 1 : 0;
		string makeAddress = "/unity/sleep";
		
		Debug.Log ("Sending OSC message using, OSC Address - " + " " + makeAddress + " " + " Value: " + state);
		oscOut.Send (makeAddress, state);	
		
	}
}
