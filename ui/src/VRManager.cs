/*
 * Turns VR on or off from command-line flags and controls how the pointer ray is aimed in VR.
 * Awake either enables the VR UI or disables VR. Start then forces game navigation, ties the
 * render scale to the quality setting, records a statistic and starts TryActivateVR, which retries
 * loading the headset device. The forced flags are scanned once and cached in static fields, while
 * the active properties read VRSettings live. RefreshRaycastMode picks the VR GUI cursor, a Vive
 * controller or a center reticle, and RayCast builds the ray for the chosen mode.
 */
using UnityEngine;
using UnityEngine.VR;
using aux;

public class VRManager : MonoBehaviour
{
	public static VRManager Instance { get { return aux.Singleton<VRManager>.Instance; } }
	public static string oculusFlag = "-force-oculus";
	public static string viveFlag = "-force-htcvive";

	private const string oculusString = "Oculus";
	private const string viveString = "OpenVR";

	[SerializeField]
	Canvas reticleCanvas;
	[SerializeField]
	ViveControllersInput viveControllersInput;

	[SerializeField]
	ViewerVRGUI vrGUI;

	public GameObject uiHolder;

	public bool forceOculusInEditor;
	public bool forceViveInEditor;

	enum RaycastMode
	{
		VRGUI_CURSOR = 1,
		CENTER_SCREEN_RETICLE = 2,
		VIVE_CONTROLLER = 3
	};
	RaycastMode currentRaycastMode = RaycastMode.VRGUI_CURSOR;

	/// <summary>
	/// Matches by substring and keeps scanning after a hit, so any argument containing the flag,
	/// such as "-force-oculus2", counts.
	/// </summary>
	public static bool HasCommandLineArg(string str)
	{
		bool found = false;
		string[] args = System.Environment.GetCommandLineArgs();
		if (args != null)
		{
			foreach (string arg in args)
			{
				if (arg.Contains(str))
				{
					found = true;
				}
			}
		}
		return found;
	}

	void Awake()
	{
		// With a VR flag, the VR UI and RoomsInScene5 are switched on and GUI visibility changes
		// drive the raycast mode; without one, VR is turned off.
		if (VRForced)
		{
			uiHolder.SetActive(true);
			Singleton<RoomsInScene5>.Instance.gameObject.SetActive(true);
			vrGUI.OnVRGUIVisibilityChanged += OnVRGUIVisibilityChanged;
		}
		else
		{
			VRSettings.enabled = false;
		}
		
	}

	void OnVRGUIVisibilityChanged(bool visible)
	{
		RefreshRaycastMode();
	}

	/// <summary>
	/// Priority: a visible VR GUI uses its cursor; otherwise a present Vive controller is used
	/// under the SteamVR flag; otherwise the center-screen reticle. The reticle canvas and the
	/// controller raycast are each enabled only in their own mode.
	/// </summary>
	public void RefreshRaycastMode()
	{
		bool prevVisible = VRGUI.IsGUIVisible();

		if (prevVisible)
			currentRaycastMode = RaycastMode.VRGUI_CURSOR;
		else
		{
			if (SteamVRForced && viveControllersInput.IsRaycastControllerPresent())
			{
				currentRaycastMode = RaycastMode.VIVE_CONTROLLER;
			}
			else
			{
				currentRaycastMode = RaycastMode.CENTER_SCREEN_RETICLE;
			}
		}

		reticleCanvas.gameObject.SetActive(currentRaycastMode == RaycastMode.CENTER_SCREEN_RETICLE);
		viveControllersInput.ToggleRaycast(currentRaycastMode == RaycastMode.VIVE_CONTROLLER);
	}

	void Start()
	{
		if (VRForced)
		{
			SetGameNavMode();
		}

		if (SteamVRActive)
		{
			UnityEngine.Debug.LogWarning("HTCVive Active");
		}

		if (OculusVRActive)
		{
			UnityEngine.Debug.LogWarning("Oculus Active");
		}

		if (VRForced)
		{
			SetRenderScalyByQuality();
			// Each later quality change reapplies the render scale.
			Singleton<SettingsService>.Instance.CurrentSettings.OverallQualityChanged += (obj) =>
			{
				SetRenderScalyByQuality();
			};
		}

		if (VRForced)
		{
			if (OculusVRForced)
			{
				Statistics.AddStat(vim.StatActionType.OpenOculusViewer, null);
			}
			else if (SteamVRForced)
			{
				Statistics.AddStat(vim.StatActionType.OpenHTCViveViewer, null);
			}
		}
		
		if (VRForced)
		{
			StartCoroutine(TryActivateVR());
		}
	}

	/// <summary>
	/// Fastest and Fast render at 0.8 scale, Beautiful and Fantastic at 1.5, and Simple, Good or
	/// any other level at 1.0.
	/// </summary>
	void SetRenderScalyByQuality()
	{
		var qual = Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality;
		switch (qual)
		{
			case settings.QualityLevel.Fastest:
			case settings.QualityLevel.Fast:
				VRSettings.renderScale = 0.8f;
				break;
			case settings.QualityLevel.Beautiful:
			case settings.QualityLevel.Fantastic:
				VRSettings.renderScale = 1.5f;
				break;
			case settings.QualityLevel.Simple:
			case settings.QualityLevel.Good:
			default:
				VRSettings.renderScale = 1.0f;
				break;
		}
	}

	static bool thisRemoved;

	void OnDisable()
	{
		thisRemoved = true;
	}

	/// <summary>
	/// Waits one frame, then retries up to 7 times, one second apart, while a VR flag is set and no
	/// device is active. Each try enables VR and loads OpenVR under the SteamVR flag, else the
	/// Oculus device, so SteamVR wins if both flags are passed. The GUI position is refreshed
	/// whether or not a device came up.
	/// </summary>
	System.Collections.IEnumerator TryActivateVR()
	{
		yield return null;
		int tries = 7;
		while (VRForced && (!VRActive) && tries > 0)
		{
			Debug.Log("TryRestoreVR");
			VRSettings.enabled = true;
			if (SteamVRForced)
				VRSettings.LoadDeviceByName(VRManager.viveString);
			else if (OculusVRForced)
				VRSettings.LoadDeviceByName(VRManager.oculusString);
			VRSettings.enabled = true;
			if (SteamVRForced)
			{
				SteamVR.enabled = true;
                SteamVR_Render.instance.enabled = true;
			}
			--tries;
			yield return new WaitForSeconds(1);
		}
		Singleton<VRGUI>.Instance.RefreshGUIPositionIn(1);
	}

	/// <summary>
	/// Each pair caches one flag: the Set field marks that the command line has already been
	/// scanned, so it is read at most once per flag.
	/// </summary>
	static bool _steamVRSet;
	static bool _steamVRForcePassed;

	static bool _oculusSet;
	static bool _oculusForcePassed;

	public static bool VRForced{
		get{
			return OculusVRForced || SteamVRForced;
		}
	}

	public static bool SteamVRForced
	{
		get
		{ 
			if(!_steamVRSet){
				_steamVRForcePassed = HasCommandLineArg(VRManager.viveFlag);
				_steamVRSet = true;
			}
			return _steamVRForcePassed;
		}
	}

	public static bool OculusVRForced
	{
		get
		{ 
			if(!_oculusSet){
				_oculusForcePassed = HasCommandLineArg(VRManager.oculusFlag);
				_oculusSet = true;
			}
			return _oculusForcePassed;
		}
	}

	public static bool VRActive
	{ 
		get
		{
			return SteamVRActive || OculusVRActive;
		}
	}

	/// <summary>
	/// A device counts as active only while VR is enabled and the loaded device name matches; Vive
	/// is reported under the OpenVR name.
	/// </summary>
	public static bool SteamVRActive
	{
		get
		{
			return VRSettings.enabled && (VRSettings.loadedDeviceName == VRManager.viveString);
		}
	}

	public static bool OculusVRActive
	{
		get
		{
			return VRSettings.enabled && (VRSettings.loadedDeviceName == VRManager.oculusString);
		}
	}

	void DisableVR()
	{
		VRSettings.enabled = false;
		VRSettings.LoadDeviceByName(string.Empty);
		uiHolder.SetActive(false);
		Singleton<RoomsInScene5>.Instance.gameObject.SetActive(false);
	}
	
	void SetGameNavMode()
	{
		if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode != settings.NavigationModeEnum.Game)
			Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = settings.NavigationModeEnum.Game;
	}

	/// <summary>
	/// Without a 3D camera an empty Ray is returned. Cursor mode projects the VR GUI cursor's world
	/// position to the screen and casts from the camera through that point. Controller mode uses
	/// the controller's ray, and reticle mode casts straight ahead from the camera.
	/// </summary>
	public Ray RayCast()
	{
		Camera cam = UnityHelpers.Camera3d;
		if (cam == null)
		{
			return new Ray();
		}
		
		if (currentRaycastMode == RaycastMode.VRGUI_CURSOR)
		{
			Vector3 rayLocalCenter = vrGUI.GetCursorPosition();
			Vector3 rayCenter = cam.WorldToScreenPoint(rayLocalCenter);
			Vector3 screenPos = Vector3.one;
			screenPos.x = rayCenter.x;
			screenPos.y = rayCenter.y;
			return cam.ScreenPointToRay(rayCenter);
		}
		else if (currentRaycastMode == RaycastMode.VIVE_CONTROLLER)
		{
			return viveControllersInput.GetRayFromController();
		}
		
		return new Ray(cam.transform.position, cam.transform.forward);
	}
}
