/*
 * Builds a ring of cameras under this object for a surround display and keeps their settings in
 * step. Start creates numberOfCameras cameras, either from cameraPrefab or as bare Camera objects.
 * Each one gets an IglooFisheye effect and a yaw spread evenly around the ring. setInitValues then
 * copies the inspector values to all of them through setter methods that each walk the shared
 * cameras list. addTextureServer and renderTextureSizeSet are empty hooks that subclasses fill in
 * to attach and size an output texture for each camera. Update can also tilt the whole rig from
 * the player's heading and the first-person camera's pitch.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class IglooCamera : MonoBehaviour {

	[Space(10)]
	public GameObject player;
	public GameObject firstPersonCamera;
	
	[Space(10)]
	public GameObject cameraPrefab;

	public bool useCameraPrefab;

	[Space(10)]
	[HideInInspector]
	public bool useTilting = false;

	[HideInInspector]
	public bool useSmoothTilting = false;
	public enum IglooFieldOfView{Standard, Wide, NORMAL = Standard, WIDE = Wide};
	public IglooFieldOfView iglooFieldOfView = IglooFieldOfView.Standard;
	public LayerMask cullingMask;
	
	protected bool isSleep = false;
	
	protected List<GameObject> cameras = new List<GameObject>();
	protected int numberOfCameras = 5;
	
	private float targetTilt = 0;
		
	[Header("Igloo Settings")]
	public string cameraName = "UnityCam";
	
	public int renderWidth = 6400;
	public int renderHeight = 720;

	[HideInInspector]
	public float smoothTime = 5f;

	[Header("Camera Settings")]
	public CameraClearFlags clearFlags = CameraClearFlags.Skybox;	
	public Vector2 clippingPlanes = new Vector2(0.3f, 100.0f);
	
	public float rotationOffset = -144f;

	public Color backgroundColour = Color.black;

	
	/// <summary>
	/// The setter stores the flag and then calls the virtual setSleep, so a subclass override also
	/// runs whenever IsSleep is assigned.
	/// </summary>
	public bool IsSleep {
		set {
			isSleep = value;
			setSleep (isSleep);
		}
		get {
			return isSleep;
		}
	}

	// Use this for initialization
	public virtual void Start () {		

		if (player == null || firstPersonCamera == null) {
			Debug.Log ("IglooCamera - Player or FirstPersonCamera NULL - tilting funtion not available");
		}

		// The order matters: every setter in setInitValues loops over the cameras list, and that
		// list is empty until createCameras has filled it.
		createCameras (cameraPrefab);
		setInitValues();
	}				
	
	
	protected void setInitValues()
	{		

		// With a prefab, clipping planes, background colour and clear flags are left as the prefab
		// has them; only size, field of view and culling mask are applied.
		if (useCameraPrefab && cameraPrefab != null) {			

			renderTextureSizeSet (renderWidth, renderHeight);
			fieldOfViewSet(iglooFieldOfView);
			setCullingMask(cullingMask);

		} else {
			
			renderTextureSizeSet (renderWidth, renderHeight);
			fieldOfViewSet(iglooFieldOfView);
			clippingPlanesSet(clippingPlanes);
			backgroundColourSet(backgroundColour);	
			renderTextureSizeSet (renderWidth, renderHeight);			
			cameraClearFlagsSet(clearFlags);
			setCullingMask(cullingMask);

		}		         
		            
	}				
	
	public virtual void createCameras(GameObject cameraPrefab)
	{
		
		for(int i = 0; i < numberOfCameras; i++)
		{			
            if (useCameraPrefab && cameraPrefab != null) {

				GameObject cameraObject = Instantiate(cameraPrefab, Vector3.zero, transform.rotation) as GameObject;							

				addTextureServer(cameraObject);
				
				// The check is made on the prefab asset, not the new instance. A fisheye is added
				// only when the prefab lacks one, because fieldOfViewSet needs that component on
				// every camera.
				if (cameraPrefab.GetComponent<UnityStandardAssets.ImageEffects.IglooFisheye> () == null) {					

					Debug.Log ("Camera Prefab does not have FishEye Component, adding one now");
					UnityStandardAssets.ImageEffects.IglooFisheye fishEye = cameraObject.AddComponent<UnityStandardAssets.ImageEffects.IglooFisheye> ();
					fishEye.fishEyeShader = Shader.Find ("IglooFisheyeShader");					
				}

				// The AudioListener is removed from each instance, because every camera in the
				// ring is made from the same prefab.
				if (cameraObject.GetComponent<AudioListener> ()) {
					Destroy (cameraObject.GetComponent<AudioListener> ());
					Debug.Log ("IglooSpoutCamera - removing audio listener from camera prefab");
				}

				applyTransformSettings (cameraObject, i);

				//add cameras to list of cameras
				cameras.Add(cameraObject);
                
            }

			if (!useCameraPrefab) {
				
				GameObject camera = new GameObject ();
				camera.AddComponent<Camera> ();				

				addTextureServer (camera);

				UnityStandardAssets.ImageEffects.IglooFisheye fishEye = camera.AddComponent<UnityStandardAssets.ImageEffects.IglooFisheye> ();
				fishEye.fishEyeShader = Shader.Find("IglooFisheyeShader");

				applyTransformSettings (camera, i);

				// The object is switched off and then on again right after its components are
				// added.
				camera.SetActive (false);
				camera.SetActive (true);

				cameras.Add (camera);
			}
			
			if(useCameraPrefab && cameraPrefab == null)
			{			
				Debug.Log("Igloo Camera Controller: You need to attach a Camera to the Camera Prefab");
			}	
		}
	}		

	

	/// <summary>
	/// Called once per camera before its transform is set; subclasses attach their texture sender
	/// here.
	/// </summary>
	public virtual void addTextureServer(GameObject cameraObject)
	{		
	}
	
	
	protected void applyTransformSettings(GameObject cameraObject, int i)
	{
		cameraObject.transform.parent = this.gameObject.transform;
	    cameraObject.transform.localPosition = new Vector3(0, 0, 0);
		cameraObject.transform.localScale = new Vector3(0, 0, 0);
		cameraObject.name = cameraName + (i + 1).ToString();
		
		cameraObject.transform.localRotation = Quaternion.Euler(0, cameraRotY(i), 0);	
	}
	
	/// <summary>
	/// Integer division is used: with 5 cameras each step is 72 degrees, so with offset -144 the
	/// yaws are -144, -72, 0, 72 and 144. A count that does not divide 360 truncates the step.
	/// </summary>
	protected float cameraRotY (int currentCam)
	{		
		return (360 / numberOfCameras) * (currentCam) + rotationOffset;
	}
	
	/// <summary>
	/// Standard uses the full viewport, a 44.4 degree FOV and fisheye xy (0.25, 0). Wide narrows
	/// the viewport to 0.71 of the width, with a 60 degree FOV and xy (0.45, 0).
	/// </summary>
	public void fieldOfViewSet (IglooFieldOfView _iglooFieldOfView)
	{
		foreach(GameObject camera in cameras)
		{
			
			Rect viewport = new Rect (0,0,0,0);			
			float fieldOfView = 0f;
			Vector2 xy = new Vector2 (0f, 0f);
			
			if(_iglooFieldOfView == IglooFieldOfView.Standard)
			{
				viewport = new Rect (0, 0 , 1, 1);
				fieldOfView = 44.4f;
				xy = new Vector2 (0.25f, 0f);
			}
			else if (_iglooFieldOfView == IglooFieldOfView.Wide)
			{
				viewport = new Rect(0,0, 0.71f, 1);
				fieldOfView = 60f;
				xy = new Vector2(0.45f, 0f);
			}
			
			
			camera.GetComponent<Camera>().rect = viewport;
			camera.GetComponent<Camera>().fieldOfView = fieldOfView;	
			camera.GetComponent<UnityStandardAssets.ImageEffects.IglooFisheye>().setXY(xy);
			
		}
	}
	
	public void clippingPlanesSet(Vector2 _clippingPlanes)
	{
		foreach(GameObject camera in cameras)
		{			
			camera.GetComponent<Camera>().nearClipPlane = _clippingPlanes.x;
			camera.GetComponent<Camera>().farClipPlane = _clippingPlanes.y;			
		}
	}
	
	public void backgroundColourSet(Color _background)
	{
		foreach(GameObject camera in cameras)
		{			
			camera.GetComponent<Camera>().backgroundColor = _background;					
		}			
	}
	
	public void cameraClearFlagsSet(CameraClearFlags clearFlagType)
	{
		foreach(GameObject camera in cameras)
		{			
			camera.GetComponent<Camera>().clearFlags = clearFlagType;					
		}			
	}

	
	/// <summary>
	/// Empty here; IglooSpoutCamera sizes a shared texture for each camera.
	/// </summary>
	public virtual void renderTextureSizeSet(int _Width, int _Height)
	{
	}

	public virtual void setSleep(bool state)
	{
		
		foreach(GameObject camera in cameras)
		{
			camera.GetComponent<Camera>().enabled = !state;	
		}
	}
	
	public virtual void setCullingMask(LayerMask _cullingMask)
	{
		foreach(GameObject camera in cameras)
		{
			camera.GetComponent<Camera>().cullingMask = _cullingMask;	
		}	
	}		
										
	void Update () {

		if (useTilting && player != null && firstPersonCamera != null) {
			
			tiltCamera ();
		}		
	}	
	
	void tiltCamera ()
	{				
		//get the players heading and convert it to radians		
		var currentRotation = player.transform.eulerAngles;
		// The heading goes from degrees to radians plus a quarter turn. It then splits the tilt
		// between the x and z Euler axes through sin and cos.
		float PlayerHeading = currentRotation.y / 360 * 2 * Mathf.PI + Mathf.PI / 2;		
				
		//get the vertical rotation of the main camera
		float CamVertRotation = firstPersonCamera.transform.eulerAngles.x;
		
		Debug.Log ("Camera Tilt : " + CamVertRotation);			
		Debug.Log ("Target Tilt : " + targetTilt);
		
		// A pitch between 30 and 180 degrees means looking down. The tilt grows by 0.1 times the
		// pitch per second, clamped to 0.1–90, and is applied at once to the rig.
		if (CamVertRotation > 30 && CamVertRotation < 180) {						
			
			targetTilt = Mathf.Clamp (targetTilt + ((0.1f * CamVertRotation) * Time.deltaTime), 0.1f, 90.0f);
			Vector3 targetRotation = new Vector3 (Mathf.Sin (PlayerHeading) * targetTilt, 0, Mathf.Cos (PlayerHeading) * targetTilt);
			transform.eulerAngles = targetRotation;
			
		}
		if (CamVertRotation > 270 && CamVertRotation < 333) {
			
			targetTilt = Mathf.Clamp (targetTilt - (0.1f) * Time.deltaTime, 270.0f, 330.0f);
			
		}
	}				
	
	/// <summary>
	/// A coroutine that eases the rig's tilt back to level, following the player's heading on every
	/// frame. Each frame it lerps a fraction 3·deltaTime of the remaining gap, which is about 5% at
	/// 60 fps.
	/// </summary>
	public IEnumerator returnToFlat (float tilt, bool clockWise)
	{		
		
		if (clockWise) {
			
			float initTilt = tilt;
			Debug.Log (initTilt);
			
			// The loop stops once the tilt is within ±0.1 of zero.
			while (initTilt > 0.1f || initTilt < -0.1f) {										
				
				initTilt = Mathf.Lerp (initTilt, 0f , 3 * Time.deltaTime);
				
				//get the palyers heading and convert it to radians
				var currentRotation = player.transform.eulerAngles;
				float PlayerHeading = currentRotation.y / 360 * 2 * Mathf.PI + Mathf.PI / 2;

				Vector3 targetRotation = new Vector3 (Mathf.Sin (PlayerHeading) * initTilt, 0, Mathf.Cos (PlayerHeading) * initTilt);
				transform.eulerAngles = targetRotation;
				
				yield return null;
							
			}

		} else if (!clockWise) {
			
			// Counterclockwise starts from 360 plus tilt and eases toward 360. For example, tilt
			// -20 starts at 340, and the loop ends once the value passes 359.9.
			float initTilt = 360 + tilt;
			Debug.Log (initTilt);

			while (initTilt <  359.9f) {										
				
				initTilt = Mathf.Lerp (initTilt, 360f , 3 * Time.deltaTime);
				
				//get the palyers heading and convert it to radians
				var currentRotation = player.transform.eulerAngles;
				float PlayerHeading = currentRotation.y / 360 * 2 * Mathf.PI + Mathf.PI / 2;
				
				Vector3 targetRotation = new Vector3 (Mathf.Sin (PlayerHeading) * initTilt, 0, Mathf.Cos (PlayerHeading) * initTilt);
				transform.eulerAngles = targetRotation;
				
				yield return null;
							
			}			
			
		}
	}
}
