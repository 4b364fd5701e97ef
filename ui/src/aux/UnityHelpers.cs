/*
 * Static helpers for the 3D viewer scene. The main camera, its transform and parent, the
 * MouseLookAdvanced components, the share canvases and the sun are cached in static fields after
 * the first successful find. SetCameraTransformation takes a pose (from vim.CameraTransform, a
 * quaternion, or forward and up vectors), turns the MouseLookAdvanced rig through
 * SetCameraRotation and moves the CameraCursorController so the camera lands at the position. The
 * Adopt methods convert points between screen pixels, the camera's render texture and the
 * DPI-scaled UI. Raycast uses SceneBuilder2 when it exists and physics otherwise, looking past
 * objects named InteractiveCamera.
 */
using System.Collections.Generic;
using System;
using System.IO ;
using UnityEngine;
using ui.common;
using System.Threading;
using System.Text;
using iGUI;
using vim;
using System.Linq;

using Debug = DebugConsole;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Screen = UnityEngine.Screen;

namespace aux
{
	public static class UnityHelpers
	{
		static MouseLookAdvanced[] _mouseLookAdvancedArray = null;
		private static Camera _camera3d = null;
		private static Transform _CameraTransform = null;
		private static Transform _CameraHead = null;

		private static CameraShareSlaveVRCanvas _cameraShareSlaveCanvas = null;
		private static ArrowsSlaveVRCanves _arrowsShareSlaveCanvas = null;

		/// <summary>Shows the scene's watermark through the Watermark component of the 3D camera.</summary>
		public static void PlaceWatermark(Texture2D texture)
		{
			var watermark = FindWatermark();
			if (watermark != null)
				watermark.PlaceWatermark(texture);
		}

		public static void RemoveWatermark()
		{
			var watermark = FindWatermark();
			if (watermark != null)
				watermark.RemoveWatermark();
		}

		/// <summary>
		/// Prefers the Watermark on the 3D camera and falls back to any Watermark in the scene; it
		/// returns null when neither exists, and both callers then do nothing.
		/// </summary>
		static Watermark FindWatermark()
		{
			var watermark = Camera3d != null ? Camera3d.GetComponent<Watermark>() : null;
			return watermark != null ? watermark : UnityEngine.Object.FindObjectOfType<Watermark>();
		}

		public static Camera Camera3d
		{
			get{
				// The first camera named MainCamera or MainCamera (eye) is cached; when none
				// matches, null is returned and nothing is cached, so the next call searches
				// again.
				if(_camera3d != null){
					return _camera3d;
				}
				Type cameraType = typeof(UnityEngine.Camera);
				UnityEngine.Object[] foundCameraObj = UnityEngine.Object.FindObjectsOfType(cameraType);
				
				foreach(UnityEngine.Object go in foundCameraObj){
					var cam = (Camera)go;
					if(cam.gameObject.name == "MainCamera" ||
					   cam.gameObject.name == "MainCamera (eye)") {
						_camera3d = cam;
						return _camera3d;
					}
				}
				return null;
			}
		}
		
		public static Transform CameraTransform {
			get {
				if (_CameraTransform != null) {
					return _CameraTransform;
				}
				if (Camera3d != null) {
					_CameraTransform = Camera3d.transform;
					return _CameraTransform;
				}

				return null;
			}
		}

		public static Transform CameraHead {
			get {
				if (_CameraHead != null) {
					return _CameraHead;
				}
				if (Camera3d != null) {
					// The head is the camera's parent; SetCameraTransformation reads its local
					// position and scale, so the camera has to sit under a parent.
					_CameraHead = Camera3d.transform.parent;
					return _CameraHead;
				}

				return null;
			}
		}

		public static MouseLookAdvanced[] MouseLookAdvancedArray {
			get {
				if (_mouseLookAdvancedArray != null) {
					return _mouseLookAdvancedArray;
				}

				Type mouseLookAdvType = typeof(MouseLookAdvanced);
				UnityEngine.Object[] foundCamera3dObj = UnityEngine.Object.FindObjectsOfType (mouseLookAdvType);
				
				// When no components are found, null is returned without caching, and
				// SetCameraRotation then skips the rotation.
				if (foundCamera3dObj == null || foundCamera3dObj.Length == 0) {
					Debug.LogWarning (string.Format ("Can't find camera as type {0}!", mouseLookAdvType));
					return null;
				}

				_mouseLookAdvancedArray = new MouseLookAdvanced[foundCamera3dObj.Length];
				// Starts at -1 because the pre-increment below makes the first write land at index
				// 0. An object that fails the cast is stored as null, and SetCameraRotation skips
				// such entries.
				int i = -1; 
				foreach (UnityEngine.Object go in foundCamera3dObj) {
					MouseLookAdvanced mlAdv = go as MouseLookAdvanced;

					if (mlAdv == null) {
						Debug.LogWarning (string.Format ("Can't find camera as type {0}!", typeof (MouseLookAdvanced)));
					}

					_mouseLookAdvancedArray[++i] = mlAdv;
				}
				return _mouseLookAdvancedArray;
			}
		}



		public static CameraShareSlaveVRCanvas cameraShareSlaveCanvas {
			get {
				// Filled from the singleton on first use; a null from the singleton is tried again
				// on the next access.
				if (_cameraShareSlaveCanvas == null) {
					_cameraShareSlaveCanvas = Singleton<CameraShareSlaveVRCanvas>.Instance;
				}
				return _cameraShareSlaveCanvas;
			}
		}

		public static ArrowsSlaveVRCanves arrowsShareSlaveCanvas {
			get {
				if (_arrowsShareSlaveCanvas == null) {
					_arrowsShareSlaveCanvas = Singleton<ArrowsSlaveVRCanves>.Instance;
				}
				return _arrowsShareSlaveCanvas;
			}
		}

		public static void UpdateCameraTransform (vim.CameraTransform data)
		{			
			// Copies the 3D camera's pose and field of view into data; a null data or a missing
			// camera leaves data unchanged.
			if (data == null) {
				return;
			}

			Camera cam = Camera3d;
			if (cam == null) {
				return;
			}
			
			Transform camTransform = cam.transform;
			
			data.position = TypeHelper.ToVimVector3 (camTransform.position);
			data.forward = TypeHelper.ToVimVector3 (camTransform.forward);
			data.up = TypeHelper.ToVimVector3 (camTransform.up);
			data.fov = cam.fieldOfView;
		}

		public static void SetCameraTransformation(vim.CameraTransform data){
			if (data == null) {
				return;
			}
			
			// Applies the converted vectors without the camera-share flag, so this path always
			// rotates the rig.
			var position = data.position.toUnity2 ();
			var forward = data.forward.toUnity2 ();
			var up = data.up.toUnity2 ();
			SetCameraTransformation (position, forward, up);
		}

		private static Action<Vector3, Vector3, Vector3> onCameraWasInitialized;

		/// <summary>
		/// Adds and removes handlers without a lock. Each pass combines the current delegate with
		/// the handler and swaps it in only if the field still holds the value that was read; if
		/// another thread changed it, the loop retries with the newer value.
		/// </summary>
		public static event System.Action<Vector3, Vector3, Vector3> OnCameraWasInitialized {
			add {
				System.Action<Vector3, Vector3, Vector3> comparand, newValue, orgValue;
				orgValue = onCameraWasInitialized;
				do{
					comparand = orgValue;
					newValue = comparand + value;
					orgValue = Interlocked.CompareExchange(ref onCameraWasInitialized, newValue, comparand);
				}
				while(orgValue != comparand);
			}
			remove {
				System.Action<Vector3, Vector3, Vector3> comparand, newValue, orgValue;
				orgValue = onCameraWasInitialized;
				do{
					comparand = orgValue;
					newValue = comparand - value;
					orgValue = Interlocked.CompareExchange(ref onCameraWasInitialized, newValue, comparand);
				}
				while(orgValue != comparand);
			}
		}

		public static void FierOnCameraWasInitialized (Vector3 position, Vector3 forward, Vector3 up) {
			// Does nothing when no handler is subscribed.
			if (onCameraWasInitialized != null) {
				onCameraWasInitialized (position, forward, up);
			}
		}

		public static void ToCameraEuler (Vector3 forwardCamera, ref Vector3 up)
		{
			// Builds an up vector perpendicular to forward, in the vertical plane through forward;
			// the incoming up is ignored. For forward (0,0,1), left is (-1,0,0) and dir is
			// (0,1,0).
			Vector3 left = Vector3.Cross (forwardCamera, Vector3.up);
			Vector3 dir = Vector3.Cross (left, forwardCamera);
			
			// Check for zero vector
			float zeroPrec = 0.000001f;
			// A vertical forward such as (0,-1,0) makes both cross products zero; back (0,0,-1) is
			// then used as up.
			if (Mathf.Abs (dir.x) < zeroPrec && Mathf.Abs (dir.y) < zeroPrec && Mathf.Abs (dir.z) < zeroPrec) {
				dir = Vector3.back;
			}
			
			
			// Revert axis Y.
			if (dir.y < 0) {
				// Flipping keeps the up vector in the upper half, so its y is never negative.
				dir *= -1;
			}
			
			dir.Normalize ();
			
			
			up = dir;  
		}

		public static void ToCameraEuler(Quaternion rt, out Vector3 forward, out Vector3 up){
			// Forward is the rotation applied to the z axis; the rotation's roll does not reach
			// up, which is rebuilt from forward alone.
			forward = rt * Vector3.forward;
			up = Vector3.up;
			ToCameraEuler(forward, ref up);
		}

		public static void SetCameraTransformation(Vector3 position, Quaternion rt, bool recievedFromCameraShare = false){
			Vector3 forward = Vector3.forward;
			Vector3 up = Vector3.up;
			ToCameraEuler(rt, out forward, out up);

			SetCameraTransformation(position, forward, up, recievedFromCameraShare);
		}


		public static void SetCameraTransformation(
			Vector3 position, 
			Vector3 forward, 
			Vector3 up, bool recievedFromCameraShare = false)
		{
			// Only a VR-forced session fed by camera sharing skips rotating the rig. It passes the
			// pose to the slave canvas instead and places the arrows canvas at the screen point of
			// the 3D point the canvas returns.
			bool vrForced = VRManager.VRForced && recievedFromCameraShare;
			Vector3 forward3d;
			if (!vrForced) {
				SetCameraRotation (forward, up);

			} else {
				forward3d = cameraShareSlaveCanvas.UpdatePos(position, forward); //move canvas to local camera pos and get 3d pos and forward
				var cameraScreenPos = Camera3d.WorldToScreenPoint(forward3d);
				arrowsShareSlaveCanvas.UpdatePosition(cameraScreenPos, forward);
			}

			// Offset of the camera from the cursor object: the head's local position plus the
			// camera's local position scaled by the head's x scale. CameraHead and Camera3d must
			// both exist here.
			var offset = CameraHead.localPosition + Camera3d.transform.localPosition * CameraHead.localScale.x;

			var cursor = Singleton<CameraCursorController>.Instance;
			// Without a cursor singleton nothing moves, though any rotation above has already been
			// applied.
			if (cursor == null) {
				return;
			}

			// Subtracting the offset, turned by the cursor's local rotation and scaled by its
			// local scale, puts the camera rather than the cursor at the position.
			cursor.gameObject.transform.position = position 
				- Vector3.Scale (cursor.transform.localRotation * offset, cursor.gameObject.transform.localScale);
		}

		public static void SetCameraRotation(Vector3 forward, Vector3 up){

			forward.Normalize ();
			up.Normalize ();

			MouseLookAdvanced [] mouseLooks = MouseLookAdvancedArray;
			if (mouseLooks == null) {
				return;
			}
			foreach (MouseLookAdvanced mouseLook in mouseLooks) {

				if (mouseLook == null) {
					continue;
				}
				// MouseX components take only the heading: the look rotation's pitch and roll are
				// zeroed.
				if (mouseLook.axes == MouseLookAdvanced.RotationAxes.MouseX) {
					if (VRManager.VRForced) {
						// In VR forced mode, forward is first turned by the horizontal angle
						// between the 3D camera's forward and this component's forward, both
						// flattened to y = 0.
						var cam3d = Camera3d; //figure out correction (assume slave camera has 0 heading)
						var calcForward = cam3d.transform.forward;
						calcForward.y = 0;

						var componentForward = mouseLook.gameObject.transform.forward;
						componentForward.y = 0;

						var quat = Quaternion.FromToRotation(calcForward, componentForward);

						forward = quat * forward;
					}
					
					var controlEuler = Quaternion.LookRotation (forward, up).eulerAngles;
					controlEuler.x = 0;
					controlEuler.z = 0;
					mouseLook.transform.eulerAngles = controlEuler;
				}
				else if (mouseLook.axes == MouseLookAdvanced.RotationAxes.MouseY && !VRManager.VRForced) {
					var controlEuler = mouseLook.gameObject.transform.localEulerAngles;
					
					// Pitch is the angle between up and world up, made negative when forward
					// points above the horizon. Forward tilted 30 degrees up gives up·worldUp of
					// about 0.866, which becomes 30 and then -30.
					var dotUp = Vector3.Dot(up, Vector3.up);
					var dotForward = Vector3.Dot(forward, Vector3.up);
					controlEuler.x = Mathf.Acos(dotUp) * Mathf.Rad2Deg; //Mathf.Acos calculate arc cosinus, Mathf.Rad2Deg)
					if (dotForward > 0.0f) {
						controlEuler.x = controlEuler.x * -1.0f;
					}

					mouseLook.transform.localEulerAngles = controlEuler;
				}
				
				// Called for every non-null entry, even when neither branch changed its angles.
				mouseLook.ApplyTransform();
			}
		}

		public static RectOffset rect2rectOffset(Rect rect){
			// Returns one shared static RectOffset that the next call overwrites, so callers must
			// copy it before calling again. Right and bottom take the rect's max edges, not sizes:
			// Rect(10,20,100,50) gives left 10, right 110, top 20, bottom 70, truncated to int.
			_tmpRectOffset.left = (int)rect.xMin;
			_tmpRectOffset.right = (int)rect.xMax;
			_tmpRectOffset.top = (int)rect.yMin;
			_tmpRectOffset.bottom = (int)rect.yMax;
			return _tmpRectOffset;
		}

		private static RectOffset _tmpRectOffset = new RectOffset ();

		/// <summary>
		/// Returns 3d camera surface width 
		/// i.e. identical to camera pixels 
		/// </summary>
		public static int Width3d {
			// Uses the render texture size when the 3D camera draws into one, else the native
			// screen width.
			get {
				return 
					Camera3d != null && 
						Camera3d.targetTexture != null ? 
							Camera3d.targetTexture.width : NativeScreenWidth;
			}
		}
		
		/// <summary>
		/// Returns 3d camera surface height 
		/// i.e. identical to camera pixels 
		/// </summary>
		public static int Height3d {
			get {
				return 
					Camera3d != null && 
						Camera3d.targetTexture != null ? 
							Camera3d.targetTexture.height : NativeScreenHeight;
			}
		}
		
		/// <summary>
		/// Returns DPI scaled UI screen width 
		/// </summary>
		public static int ui3ScreenWidth {
			// Divides by the DPI scale and truncates, so 2048 pixels at scale 2 give 1024; a scale
			// close to 1 skips the division.
			get {
				return 
					!Mathf.Approximately(ui3Scale, 1.0f) ?
						((int)(NativeScreenWidth / ui3Scale)) :
						NativeScreenWidth;
			}
		}
		
		/// <summary>
		/// Returns DPI scaled UI screen height 
		/// </summary>
		public static int ui3ScreenHeight {
			get {
				return 
					!Mathf.Approximately(ui3Scale, 1.0f) ?
						((int)(NativeScreenHeight / ui3Scale)) :
						NativeScreenHeight;
			}
		}
		
		/// <summary>
		/// Returns native screen width 
		/// </summary>
		public static int NativeScreenWidth {
			get {
				// In full screen the monitor's current resolution is used; in a window, the
				// player's own size.
				return Screen.fullScreen ? Screen.currentResolution.width : Screen.width;
			}
		}
		
		/// <summary>
		/// Returns native screen height 
		/// </summary>
		public static int NativeScreenHeight {
			get {
				return Screen.fullScreen ? Screen.currentResolution.height : Screen.height;
			}
		}
		
		/// <summary>
		/// Returns iphone 4 compatible position
		/// </summary>
		public static Vector3 ui3MousePosition {
			get {
				// At scale 2, a mouse at (600,400) reads (300,200) in UI units.
				float ss = ui3Scale;
				return
					!Mathf.Approximately (ss, 1.0f) ?
						screenMousePosition / ss :
						screenMousePosition;
			}
		}

		/// <summary>
		/// Returns mouse global position
		/// </summary>
		public static Vector3 screenMousePosition {
			get {
				return Input.mousePosition;
			}
		}

		/// <summary>
		/// Returns mouse position relative to 3D camera
		/// </summary>
		public static Vector3 camera3dMousePosition {
			get {
				return AdoptScreenToCamera(screenMousePosition);
			}
		}
		
		/// <summary>
		/// Calculates mouse position relative to given screen position
		/// </summary>
		public static Vector3 AdoptScreenToCamera(
			Vector3 screenPoint) 
		{
			var renTex = Camera3d != null ?
				Camera3d.targetTexture : 
					null;
			// Without a render texture, screen and camera pixels coincide. Otherwise each axis is
			// scaled by texture size over screen size: a 960 wide texture on a 1920 wide screen
			// halves x, so 800 becomes 400, and z is kept.
			if (renTex == null) {
				return screenPoint;
			}
			float wFactor = (float)(renTex.width) / NativeScreenWidth;
			float hFactor = (float)(renTex.height) / NativeScreenHeight;
			
			screenPoint.x = screenPoint.x * wFactor;
			screenPoint.y = screenPoint.y * hFactor;
			return screenPoint;
		}
		
		/// <summary>
		/// Returns iphone 4 aware scaling factor.
		/// In case of retina it should returns 2.0f for iPhone4, 1.0f for other devices
		/// </summary>
		public static float ui3Scale {
			get {
				return RetinaSupport.uiDPIScale;
			}
		}
		
		/// <summary>
		/// Returns iphone 4 compatible position 
		/// </summary>
		public static Vector2 AdoptScreenToUI(Vector2 point) {
			float ss = ui3Scale;
			if (Mathf.Approximately(ss, 1.0f)) {
				return point;
			}
			return point / ss;
		}
		
		/// <summary>
		/// Adopt from 3d camera renderTexture to screen pixels
		/// </summary>
		public static Vector2 AdoptCameraToScreen(
			Vector2 cameraPoint)
		{
			RenderTexture rt = Camera3d != null ?
				Camera3d.targetTexture : null;
			if (rt == null) {
				return cameraPoint;
			}
			// Inverse of AdoptScreenToCamera, using screen size over texture size; with the same
			// 960 and 1920, an x of 400 returns to 800.
			float wf = (float)NativeScreenWidth / rt.width;
			float hf = (float)NativeScreenHeight / rt.height;

			cameraPoint.x = cameraPoint.x * wf;
			cameraPoint.y = cameraPoint.y * hf;
			return cameraPoint;
		}
		
		/// <summary>
		/// Adopt from 3d camera renderTexture to Retina aware UI surface 
		/// </summary>
		public static Vector2 AdoptCameraToUI(
			Vector2 cameraPoint)
		{
			// Camera to screen first, then screen to UI, so the render texture ratio and the DPI
			// scale are undone in that order.
			Vector2 screenPoint = AdoptCameraToScreen(cameraPoint);
			return AdoptScreenToUI(screenPoint);
		}
		
		/// <summary>
		/// Adopt from UI web player surface to 3d camera renderTexture 
		/// </summary>
		public static Vector2 AdoptUIToCamera(
			Vector2 point)
		{
			// The Vector2 widens to a Vector3 with z 0 for AdoptScreenToCamera, and the result
			// narrows back.
			point = AdoptUIToScreen(point);
			return AdoptScreenToCamera(point);
		}
		
		/// <summary>
		/// Adopt from UI web player surface to screen pixels 
		/// </summary>
		public static Vector2 AdoptUIToScreen(
			Vector2 point)
		{
			float ss = ui3Scale;
			if (Mathf.Approximately(ss, 1.0f)) {
				return point;
			}
			// At scale 2, the UI point (300,200) becomes the screen point (600,400).
			return point * ss;	
		}
		
		/// <summary>Hit point within distance (the whole ray by default), on every layer but the hidden one (13).</summary>
		public static bool Raycast(Ray ray, out Vector3 hitPoint, float distance = float.PositiveInfinity) {
			return Raycast(ray, out hitPoint, distance, Physics.DefaultRaycastLayers & ~(1 << 13));
		}

		public static bool Raycast(Ray ray, out Vector3 hitPoint, float distance, int layerMask) {
			Vector3 normal;
			bool backface;
			// Discards normal and backface for callers that need only the point.
			return Raycast(ray, out hitPoint, out normal, out backface, distance, layerMask);
		}
		
		public static bool Raycast(Ray ray, 
		                           out Vector3 hitPoint, 
		                           out Vector3 normal,
		                           out bool backface,
		                           float distance, 
		                           int layerMask) 
		{
			
			hitPoint = Vector3.zero;
			normal = Vector3.zero;
			backface = false;
			
			bool result = false;
			
			
			// With a SceneBuilder2 instance, its own raycast decides the hit, and backface is
			// reported only on this path.
			if (SceneBuilder2.Instance != null) {
				SceneBuilder2.RaycastHitObj hit;
				result = SceneBuilder2.Instance.Raycast(ray, out hit
				                                        , distance
				                                        , layerMask);
				hitPoint = hit.point;
				normal = hit.normal;
				backface = hit.backface;
			} else {
				RaycastHit hit;
				result = Physics.Raycast(ray, out hit, distance, layerMask);
				
				// A hit on an object named InteractiveCamera is looked past: the ray restarts 0.1
				// beyond the hit with the remaining length, so a hit at 3 within 10 restarts at
				// 3.1 with 6.9 left. A second InteractiveCamera hit counts as a miss, with no
				// third try.
				if (result && "InteractiveCamera".Equals(hit.transform.gameObject.name)) {
					float extendGetPointDistance = hit.distance + 0.1f;
					Ray rayExtend = ray;
					rayExtend.origin = ray.GetPoint(extendGetPointDistance);
					result = Physics.Raycast(rayExtend, out hit, distance - extendGetPointDistance, layerMask);
					if (result && "InteractiveCamera".Equals(hit.transform.gameObject.name)) {
						result = false;
					}
				}
				
				hitPoint = hit.point;
				normal = hit.normal;
			}
			
			return result;
		}




		
		public static bool Raycast(Ray ray, out RaycastHit hit){
			bool result = false;
			hit = new RaycastHit ();

			if (SceneBuilder2.Instance != null) {
				SceneBuilder2.RaycastHitObj _hit;
				// Only point and distance come from the SceneBuilder2 hit; the other RaycastHit
				// fields keep their defaults.
				result = SceneBuilder2.Instance.Raycast(ray, out _hit);
				hit.point = _hit.point;
				hit.distance = _hit.distance;
			} else {
				result = Physics.Raycast(ray, out hit);

				// Same look-past rule as the other overload, but over an unlimited length.
				if (result && "InteractiveCamera".Equals(hit.transform.gameObject.name)) {
					float extendGetPointDistance = hit.distance + 0.1f;
					Ray rayExtend = ray;
					rayExtend.origin = ray.GetPoint(extendGetPointDistance);
					rayExtend.direction = ray.direction;
					result = Physics.Raycast(rayExtend, out hit);
					if (result && "InteractiveCamera".Equals(hit.transform.gameObject.name)) {
						result = false;
					}
				}
			}
			
			return result;
		}
		
		/// <summary>
		/// Open URL web page 
		/// </summary>
		public static bool OpenURL(string url) {
			// Any exception from Application.OpenURL is swallowed and reported as false.
			try {
				Application.OpenURL(url);
				return true;
			} catch {
			}
			return false;
		}

		private static Light _sun = null;
		const string sunName = "Sun";
		public static Light Sun {
			get {
				if(_sun != null){
					return _sun;
				}
				
				// A missing Sun object is created with a Light under Scene.vimRoot, and with no
				// vimRoot null is returned. An existing Sun without a Light yields null, which is
				// not cached, so the search repeats.
				var sunTransform = GameObject.Find(sunName);
				if (sunTransform == null) {
					if (Scene.vimRoot == null) {
						return null;
					}
					sunTransform = new GameObject (sunName,
					                               new System.Type[] { typeof(Light), });
					sunTransform.transform.parent = Scene.vimRoot.transform;
				}
				
				_sun = sunTransform.GetComponent<Light>();
				
				return _sun;
			}
		}
		
		public static void Destroy(UnityEngine.Object obj) {
			GameObject.Destroy(obj);
		}
		
		public static bool AreAnyInputFieldFocused {
			get {
				// True when the FocusManager holds a focused control, or when the UI event system
				// has a selected object carrying an InputField.
				var focused = Singleton<FocusManager>.Instance.FocusedControl;
				if (focused != null) {
					return true;
				}
				
				var uiInput = UnityEngine.EventSystems.EventSystem.current != null &&
					UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null ?
						UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponent<UnityEngine.UI.InputField>() : null;
				if (uiInput != null) {
					return true;
				}
				
				return false;
			}
		}
		
		//Returns true if mouse is over any active and passive iGUI element.
		public static bool IsMouseOverAnyElement {
			get {
				if (iGUIHelper.IsMouseOverAnyElement) {
					return true;
				}
				return false;
			}
		}
		
		static StringBuilder fullNameBuffer = new StringBuilder (512);
		
		public static string FullName (this Component element) {
			// The shared buffer is cleared on each call; names join from the root down with '|',
			// so a button in a panel in a canvas gives Canvas|Panel|Button.
			fullNameBuffer.Length = 0;
			element.FullNameImpl ();
			return fullNameBuffer.ToString ();
		}
		
		private static void FullNameImpl (this Component element) {
			if (element == null) {
				return;
			}
			// Recursing into the parent first writes all ancestors before this name.
			if (element.transform.parent != null) {
				element.transform.parent.FullNameImpl ();
				fullNameBuffer.Append ('|');
			}
			
			fullNameBuffer.Append (element.name);
		}
		
		/// <summary>
		/// abgr is current compatible format for unity color32
		/// return value compatible with Unity color32 value
		/// |ABGR| -> |ABGR|
		/// </summary>
		public static Color32 abgr2color(int color){
			// Alpha reads the highest byte and red the lowest byte.
			byte a = (byte)((color >> 24) & 0xff);
			byte b = (byte)((color >> 16) & 0xff);
			byte g = (byte)((color >> 8) & 0xff);
			byte r = (byte)((color & 0xff));   
			
			return new Color32(r, g, b, a);
		}
		
		/// <summary>
		/// Alpha sits in the top byte, then red, green and blue. Masking with 0xff drops the sign
		/// bits that &gt;&gt; copies from a negative int, so 0x80FF0000 gives a 128, r 255, g 0, b
		/// 0.
		/// </summary>
		public static Color32 argb2color(int color){
			byte a = (byte)((color >> 24) & 0xff);
			byte r = (byte)((color >> 16) & 0xff);
			byte g = (byte)((color >> 8) & 0xff);
			byte b = (byte)((color & 0xff));   
			
			return new Color32(r, g, b, a);
		}
		
		public static int abgr2argb(int c) {
			// Takes the low three bytes and writes them back in reverse order with the top byte
			// cleared: 0x00112233 becomes 0x00332211.
			byte a = (byte)((c >> 0) & 0xff);
			byte b = (byte)((c >> 8) & 0xff);
			byte g = (byte)((c >> 16) & 0xff);
			
			int result = g | (b << 8) | (a << 16);

			return result;
		}
		
		public static string CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs, int indentCount = 0) {
			// Get the sub dirs part for a specific folder
			DirectoryInfo dir = new DirectoryInfo(sourceDirName);
			if (!dir.Exists)
			{
				// On iPhone, a missing source comes back as the returned text instead of an
				// exception, so callers there have to inspect the string.
				if(Application.platform == RuntimePlatform.IPhonePlayer)
				{
					return ("Source directory does not exist or could not be found: " + sourceDirName);
				}
				else
				{
					throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
				}
			}
			
			// If the destination directory doesn't exist, create it
			if (!Directory.Exists(destDirName))
			{
				Directory.CreateDirectory(destDirName);
			}
			
			// Get the files in the directory and copy them to the new location.
			string indent = new string(' ', indentCount);
			
			// The log starts with the destination in brackets and lists each copied file on its
			// own line; existing files are overwritten.
			string logMessage = string.Format("{0}[{1}]", indent, destDirName);
			FileInfo[] files = dir.GetFiles();
			foreach (FileInfo file in files)
			{
				string newFilePath = Path.Combine(destDirName, file.Name);
				file.CopyTo(newFilePath, true);
				
				logMessage += string.Format("\n{0}  ./{1}", indent, file.Name);
			}
			
			// If copying subdirectories, copy them and their contents to new location.
			if (copySubDirs)
			{
				DirectoryInfo[] dirs = dir.GetDirectories();
				foreach (DirectoryInfo subdir in dirs)
				{
					string newDestDirName = Path.Combine(destDirName, subdir.Name);
					// Each subdirectory level adds two spaces of indent to its part of the log.
					logMessage += "\n" + CopyDirectory(subdir.FullName, newDestDirName, copySubDirs, indentCount + 2);
				}
			}
			
			return logMessage;
		}
		
	}
	
}
