/*
 * Keeps a shared camera view in step between networked users. Each local view change (layers,
 * field of view, visibility distance, camera height, highlighted objects, tooltip, clipping,
 * isolate, sheet port) is packed into its own key of the local player's custom properties, and the
 * camera pose is posted while it moves. The OnUpdate handlers and OnGetCameraPosition apply values
 * coming from the master, and LateUpdate eases the local camera toward the received pose. When the
 * user first joins a camera share from Free, the local view is saved in the free* fields; it is
 * put back when the user leaves Slave for Free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib.Notifier;
using project;
using Notifier.protocol;
using aux;
using ui;
using vim;

public class NetworkClient : NetworkBaseClient
{
	/// <summary>
	/// Custom property keys, one per piece of shared view state. Each is written on the local
	/// player and read back from the master player's properties when following.
	/// </summary>
	const int CUSTOM_PROP_LAYERS = 11;
	const int CUSTOM_PROP_FOV = 14;
	const int CUSTOM_PROP_VIS_DIST = 15;
	const int CUSTOM_PROP_CAM_HEIGHT = 16;
	const int CUSTOM_PROP_BACKLIGHT_INDX = 17;
	const int CUSTOM_PROP_SHOW_OBJECT_INFO = 18;
	const int CUSTOM_PROP_SECTIONCUT = 19;
	const int CUSTOM_PROP_SHEET_PORT = 22;
	const int CUSTOM_PROP_SHEET_PORT_POS = 23;
	const int CUSTOM_PROP_BACKLIGHT_INDXS = 24;
	const int CUSTOM_PROP_ISOLATE = 25;
	const int CUSTOM_PROP_BACKLIGHT_INDXS2 = 26;

	private UnityEngine.Transform _cameraTransform;
	/// <summary>
	/// Set only by OnSetCameraControl; together with cameraPosResived it decides whether LateUpdate
	/// drives the camera.
	/// </summary>
	private bool cameraRemoteControl;
	/// <summary>
	/// Makes the first pose after a control change snap into place instead of being eased toward.
	/// </summary>
	private bool cameraFirstUpdate;
	/// <summary>
	/// Stays false until OnGetCameraPosition stores a valid pose, so LateUpdate never applies a
	/// zero pose.
	/// </summary>
	private bool cameraPosResived;
	/// <summary>
	/// cameraV/cameraR hold the last received target pose; cameraVupdate/cameraRupdate hold the
	/// smoothed pose actually applied each frame.
	/// </summary>
	private UnityEngine.Vector3 cameraV;
	private UnityEngine.Vector3 cameraVupdate;
	private UnityEngine.Quaternion cameraR;
	private UnityEngine.Quaternion cameraRupdate;
	/// <summary>
	/// Last posted pose and the time it last changed, used by OnPostCameraPosition to stop posting
	/// two seconds after the camera stops.
	/// </summary>
	private UnityEngine.Vector3 cameraPostPosition = new UnityEngine.Vector3();
	private UnityEngine.Quaternion cameraPostRotation = new UnityEngine.Quaternion();
	private float cameraPostChangedTime;
	/// <summary>
	/// Slave count last seen while master; a change restarts the two-second posting window.
	/// </summary>
	private int cametaPostSlaves;
	/// <summary>
	/// Set by OnLoadedProject and cleared by the first onRoomReadyEstablished call that sees it.
	/// </summary>
	bool ignoteFirstOnRoomReadyEstablished;
	/// <summary>
	/// The free* fields snapshot the local view when a share is entered from Free, and are used to
	/// restore it on leaving Slave.
	/// </summary>
	LayersTable.PacketStates freeLayersTablePacketStates;
	float freeFOV;
	float freeDist;
	float freeCameraHeight;
	bool freeClipping;
	bool freeIsClippingCube;
	UnityEngine.Plane freeClippingPlane;
	UnityEngine.Vector3 freeClippingPoint;
	SceneBuilder2.ClippingBox freeClippingBox = new SceneBuilder2.ClippingBox();
	Notifier.protocol.SheetPort freeSheetPort = new Notifier.protocol.SheetPort();
	UnityEngine.Vector3 freeSheetPortPosition;

	/// <summary>
	/// Lazily cached: while UnityHelpers.Camera3d is null nothing is cached, so each access retries
	/// until the camera exists.
	/// </summary>
	UnityEngine.Transform cameraTransform
	{
		get
		{
			if (_cameraTransform != null)
				return _cameraTransform;
			_cameraTransform = UnityHelpers.Camera3d != null ? UnityHelpers.Camera3d.gameObject.transform : null;
			return _cameraTransform;
		}
	}

	/// <summary>
	/// Each source is subscribed and its current value pushed at once, so the keys exist before any
	/// change event fires. Highlights start as an empty list; the single backlight index, sheet
	/// port and isolate keys are only sent on their first change.
	/// </summary>
	public NetworkClient(NetworkControl control)
	{
		//setup observable states:
		//a) layers transparent/visible semantics table
		aux.Singleton<LayersTable>.Instance.StatesChanged += OnSemanticsTableStatesChanged;
		OnSemanticsTableStatesChanged(aux.Singleton<LayersTable>.Instance.GetToPackedStates());

		//c)fov
		aux.Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += OnFovChanged;
		OnFovChanged(aux.Singleton<SettingsService>.Instance.CurrentSettings.FOV);

		//d)visibility distance
		aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += OnVisibilityDistanceChanged;
		OnVisibilityDistanceChanged(aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance);

		//e)camera height
		aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += OnCameraHeightChanged;
		OnCameraHeightChanged(aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);

		//f)backlight object (hover red object when tooltip really mouse catch red object)
		aux.Singleton<ToolTip>.Instance.BacklightObjectChanged += OnBacklightObjectChanged;

		//f1) backlight objects
		aux.Singleton<ObjectHighlighter>.Instance.HighlightingChanged += HighlightingChanged;

		//g)tooltip visiblity
		aux.Singleton<ToolTip>.Instance.ObjectInfoStateChanged += OnShowObjectInfoChanged;
		OnBacklightObjectsChanged(new List<int>());
		OnShowObjectInfoChanged(false);

		//h) clipping
		SceneBuilder2.ClippingChanging += OnClippingChanged;
		OnClippingChanged(false);

		//i) SceneSheet
		aux.Singleton<SceneSheet>.Instance.sheetChanged += OnSheetPortChanged;
		aux.Singleton<SceneSheet>.Instance.positionChanged += OnSheetPortPositionChanged;

		SceneBuilder2.OnSceneRenderChanged += OnIsolateChanged;

		OnRoomReadyEstablished += onRoomReadyEstablished;
	}

	/// <summary>
	/// Acts only on a real change: it forces a snap on the next pose and discards any pose received
	/// under the previous mode.
	/// </summary>
	protected override void OnSetCameraControl(bool bRemoteControl)
	{
		if (cameraRemoteControl != bRemoteControl)
		{
			cameraRemoteControl = bRemoteControl;
			cameraFirstUpdate = true;
			cameraPosResived = false;
		}
	}

	/// <summary>
	/// As master, a change in slave count restarts the posting window, so a still camera is posted
	/// again for two seconds and new slaves get a pose.
	/// </summary>
	protected override void OnCameraShareSyncStates()
	{
		base.OnCameraShareSyncStates();
		if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master)
		{
			int slaves = LocalUser.CameraShare_Slaves;
			if (cametaPostSlaves != slaves)
			{
				cameraPostChangedTime = UnityEngine.Time.realtimeSinceStartup;
				cametaPostSlaves = slaves;
			}
		}
	}

	/// <summary>
	/// Posts only for a perspective 3D camera. A move over 0.1 units, or an Euler-angle change over
	/// 0.001, restarts the window. Otherwise posting continues for two seconds after the last
	/// change, then stops. Example: the camera stops at t=10 s, so posts continue until t passes 12
	/// s.
	/// </summary>
	protected override void OnPostCameraPosition()
	{
		if (cameraTransform == null)
			return;
		if (UnityHelpers.Camera3d == null || UnityHelpers.Camera3d.orthographic)
			return;
		float time = UnityEngine.Time.realtimeSinceStartup;
		if (UnityEngine.Vector3.Distance(cameraPostPosition, cameraTransform.position) > 0.1f ||
		    UnityEngine.Vector3.Distance(cameraPostRotation.eulerAngles, cameraTransform.rotation.eulerAngles) > 0.001f)
		{
			cameraPostChangedTime = time;
		}
		else
		{
			if (time - cameraPostChangedTime > 2)
				return;
		}

		cameraPostPosition = cameraTransform.position;
		cameraPostRotation = cameraTransform.rotation;
		// Seven floats: position x, y, z, then rotation quaternion x, y, z, w. OnGetCameraPosition
		// expects exactly this layout.
		PostCameraPosition(new[]
		{
			cameraTransform.position.x,
			cameraTransform.position.y,
			cameraTransform.position.z,
			cameraTransform.rotation.x,
			cameraTransform.rotation.y,
			cameraTransform.rotation.z,
			cameraTransform.rotation.w
		});
	}

	/// <summary>
	/// Accepts only a seven-float array in the posted layout and only stores it; LateUpdate applies
	/// it.
	/// </summary>
	protected override void OnGetCameraPosition(float[] raw)
	{
		if (cameraTransform == null)
			return;
		if (raw == null)
			return;
		if (raw.Length != 7)
			return;
		cameraV = new UnityEngine.Vector3(raw[0], raw[1], raw[2]);
		cameraR = new UnityEngine.Quaternion(raw[3], raw[4], raw[5], raw[6]);
		cameraPosResived = true;
	}

	public override void LateUpdate()
	{
		//тут для вычисления нужно использовать дельтатайм
		if (cameraTransform != null // skip camera until load
		    && cameraRemoteControl
		    && cameraPosResived
		   )
		{
			// The first pose after a mode change is copied directly, so the camera does not sweep
			// from its old place.
			if (cameraFirstUpdate)
			{
				cameraFirstUpdate = false;
				cameraVupdate = cameraV;
				cameraRupdate = cameraR;
			}
			else
			{
				// Moves a fraction deltaTime*7 of the remaining gap each frame, about 0.117 at 60
				// fps. Lerp and Slerp clamp the factor to 1, so below about 7 fps the pose snaps.
				cameraVupdate = UnityEngine.Vector3.Lerp(cameraVupdate, cameraV, UnityEngine.Time.deltaTime * 7);
				cameraRupdate = UnityEngine.Quaternion.Slerp(cameraRupdate, cameraR, UnityEngine.Time.deltaTime * 7);
			}

			// The rotation is turned into forward and up vectors because SetCameraTransformation
			// takes a direction and an up vector.
			var cameraUp = cameraRupdate * UnityEngine.Vector3.up;
			var cameraDirection = cameraRupdate * UnityEngine.Vector3.forward;
			UnityHelpers.SetCameraTransformation(cameraVupdate, cameraDirection, cameraUp, true);
		}
	}

	/// <summary>
	/// After joining a room, the layers (only when the NetworkControl singleton exists) and the
	/// field of view are sent again.
	/// </summary>
	public override void OnStateChanged(ClientState from, ClientState to)
	{
		base.OnStateChanged(from, to);
		if (to == ClientState.Joined)
		{
			if (aux.Singleton<NetworkControl>.Instance != null)
			{
				var packetStates = aux.Singleton<LayersTable>.Instance.GetToPackedStates();
				OnSemanticsTableStatesChanged(packetStates);
			}

			OnFovChanged(aux.Singleton<SettingsService>.Instance.CurrentSettings.FOV);
		}
	}

	/// <summary>
	/// Like the setters below, it builds a one-entry dictionary so each change sends only its own
	/// key.
	/// </summary>
	public void OnSemanticsTableStatesChanged(LayersTable.PacketStates packetStates)
	{
		var d = new System.Collections.Generic.Dictionary<int, Obj>(1);
		d.Add(CUSTOM_PROP_LAYERS, new Obj(packetStates.bytes));
		LocalEvvirelPlayer.SetCustomProperties(d);
	}

	/// <summary>
	/// The property holds the inverse of the render flag; OnUpdateIsolate and the Slave join path
	/// invert it back into SceneBuilder2.doRender.
	/// </summary>
	void OnIsolateChanged(bool render)
	{
		var isolate = !render;
		var d = new System.Collections.Generic.Dictionary<int, Obj>(1);
		d.Add(CUSTOM_PROP_ISOLATE, new Obj(isolate));
		LocalEvvirelPlayer.SetCustomProperties(d);
	}

	void OnFovChanged(float fov)
	{
		var d = new System.Collections.Generic.Dictionary<int, Obj>(1);
		d.Add(CUSTOM_PROP_FOV, new Obj(fov));
		LocalEvvirelPlayer.SetCustomProperties(d);
	}

	void OnVisibilityDistanceChanged(float dist)
	{
		var d = new System.Collections.Generic.Dictionary<int, Obj>(1);
		d.Add(CUSTOM_PROP_VIS_DIST, new Obj(dist));
		LocalEvvirelPlayer.SetCustomProperties(d);
	}

	void OnCameraHeightChanged(float height)
	{
		var d = new System.Collections.Generic.Dictionary<int, Obj>(1);
		d.Add(CUSTOM_PROP_CAM_HEIGHT, new Obj(height));
		LocalEvvirelPlayer.SetCustomProperties(d);
	}

	/// <summary>
	/// The event argument is unused; the index is read from ToolTip.
	/// </summary>
	void OnBacklightObjectChanged(SceneBuilder2.Obj obj)
	{
		var d = new System.Collections.Generic.Dictionary<int, Obj>(1);
		d.Add(CUSTOM_PROP_BACKLIGHT_INDX, new Obj(Singleton<ToolTip>.Instance.BacklightObjectIndex));
		LocalEvvirelPlayer.SetCustomProperties(d);
	}

	/// <summary>
	/// listInts holds pairs of object index and packed color. listBytes holds one flag byte per
	/// pair and is written first, under its own key. OnUpdateBacklightObjects reads that key from
	/// the master when the pair list arrives.
	/// </summary>
	void OnBacklightObjectsChanged(List<int> listInts, List<byte> listBytes = null)
	{
		var parser = new ObjInts {val = listInts};
		var b = ObjInts.SerializeToBytes(parser);
		if (listBytes != null)
		{
			var d2 = new Dictionary<int, Obj>(1);
			d2.Add(CUSTOM_PROP_BACKLIGHT_INDXS2, new Obj(listBytes.ToArray()));
			LocalEvvirelPlayer.SetCustomProperties(d2);
		}

		var d = new Dictionary<int, Obj>(1);
		d.Add(CUSTOM_PROP_BACKLIGHT_INDXS, new Obj(b));

		LocalEvvirelPlayer.SetCustomProperties(d);
	}

	void OnShowObjectInfoChanged(bool state)
	{
		var d = new System.Collections.Generic.Dictionary<int, Obj>(1);
		d.Add(CUSTOM_PROP_SHOW_OBJECT_INFO, new Obj(state ? 1 : 0));
		LocalEvvirelPlayer.SetCustomProperties(d);
	}

	/// <summary>
	/// Payload: 15 floats for a cube, 7 for a section plane (normal, distance, gizmo position),
	/// empty otherwise. Receivers treat empty as clipping off. The bytes are compared with the
	/// value already in the local player's properties, and an identical payload is not sent again.
	/// </summary>
	void OnClippingChanged(bool clipping)
	{
		var d = new System.Collections.Generic.Dictionary<int, Obj>(1);
		var list = new System.Collections.Generic.List<float>();
		if (clipping && SceneBuilder2.Instance != null)
		{
			if (SceneBuilder2.Instance.IsClippingCube)
			{
				list.AddRange(GetDataFromCube(SceneBuilder2.Instance.clippingBox));
			}
			else if (SceneBuilder2.Instance.IsSectionClipping)
			{
				var plane = SceneBuilder2.Instance.ClippingPlane;
				var pos = Singleton<SectionCut>.Instance.GetCutGizmoPosition();
				list.AddRange(GetDataFromPlane(plane, pos));
			}
		}

		ObjFloats parser = new ObjFloats {val = list};
		var buf = ObjFloats.SerializeToBytes(parser);
		var cp = LocalEvvirelPlayer.CustomProperties;
		if (cp.ContainsKey(CUSTOM_PROP_SECTIONCUT))
		{
			var prev = cp[CUSTOM_PROP_SECTIONCUT].asBytes;
			if (prev != null && prev.Length == buf.Length)
			{
				bool eq = true;
				for (int i = 0; i < buf.Length; i++)
				{
					if (prev[i] != buf[i])
					{
						eq = false;
						break;
					}
				}

				if (eq)
				{
					return;
				}
			}
		}

		d.Add(CUSTOM_PROP_SECTIONCUT, new Obj(buf));
		LocalEvvirelPlayer.SetCustomProperties(d);
	}

	/// <summary>
	/// Five floats per plane: normal x, y, z and two distances. UpdateClipping accepts a cube only
	/// as 15 floats, that is, three planes.
	/// </summary>
	System.Collections.Generic.List<float> GetDataFromCube(SceneBuilder2.ClippingBox box)
	{
		var list = new System.Collections.Generic.List<float>();
		for (int i = 0; i < box.planes.Length; i++)
		{
			var pp = box.planes[i];
			list.Add(pp.n.x);
			list.Add(pp.n.y);
			list.Add(pp.n.z);
			list.Add(pp.d1);
			list.Add(pp.d2);
		}

		return list;
	}

	/// <summary>
	/// Seven floats: plane normal, plane distance, then the cut gizmo position, the layout
	/// UpdateClipping reads for a section plane.
	/// </summary>
	System.Collections.Generic.List<float> GetDataFromPlane(UnityEngine.Plane plane, UnityEngine.Vector3 pos)
	{
		var list = new System.Collections.Generic.List<float>();
		list.Add(plane.normal.x);
		list.Add(plane.normal.y);
		list.Add(plane.normal.z);
		list.Add(plane.distance);

		list.Add(pos.x);
		list.Add(pos.y);
		list.Add(pos.z);
		return list;
	}

	/// <summary>
	/// The position key is written before the sheet and port ids, so OnUpdateSheetPort can read the
	/// master's position when the ids arrive.
	/// </summary>
	void OnSheetPortChanged(string sheetId, string portId, UnityEngine.Vector3 position)
	{
		OnSheetPortPositionChanged(position);

		var d = new Dictionary<int, Obj>(1);
		SheetPort sheetPort = new SheetPort { SheetId = sheetId, PortId = portId };
		var buf = SheetPort.SerializeToBytes(sheetPort);
		d.Add(CUSTOM_PROP_SHEET_PORT, new Obj(buf));
		LocalEvvirelPlayer.SetCustomProperties(d);
	}

	/// <summary>
	/// Same duplicate check as OnClippingChanged: identical serialized bytes are not sent again.
	/// </summary>
	void OnSheetPortPositionChanged(UnityEngine.Vector3 position)
	{
		var d = new System.Collections.Generic.Dictionary<int, Obj>(1);

		var list = new System.Collections.Generic.List<float>();
		list.Add(position.x);
		list.Add(position.y);
		list.Add(position.z);

		ObjFloats parser = new ObjFloats { val = list };
		var buf = ObjFloats.SerializeToBytes(parser);
		var cp = LocalEvvirelPlayer.CustomProperties;
		if (cp.ContainsKey(CUSTOM_PROP_SHEET_PORT_POS))
		{
			var prev = cp[CUSTOM_PROP_SHEET_PORT_POS].asBytes;
			if (prev != null && prev.Length == buf.Length)
			{
				bool eq = true;
				for (int i = 0; i < buf.Length; i++)
				{
					if (prev[i] != buf[i])
					{
						eq = false;
						break;
					}
				}

				if (eq)
				{
					return;
				}
			}
		}

		d.Add(CUSTOM_PROP_SHEET_PORT_POS, new Obj(buf));
		LocalEvvirelPlayer.SetCustomProperties(d);
	}

#region MESSAGES TO PLAYERS

	/// <summary>
	/// The handlers in this region apply values received from the master to the local singletons.
	/// </summary>
	public override void OnUpdateSemanticsTable(byte[] bytes)
	{
		var parser = new LayersTable.PacketStates(bytes);
		aux.Singleton<LayersTable>.Instance.SetFromPackedStates(parser, true);
	}

	/// <summary>
	/// The flag arrives inverted, as written by OnIsolateChanged.
	/// </summary>
	public override void OnUpdateIsolate(bool isolate)
	{
		SceneBuilder2.doRender = !isolate;
	}

	public override void OnUpdateFOV(float fov)
	{
		aux.Singleton<SettingsService>.Instance.CurrentSettings.FOV = fov;
	}

	public override void OnUpdateVisibilityDistance(float dist)
	{
		aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance = dist;
	}

	public override void OnUpdateCameraHeight(float height)
	{
		aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = height;
	}

	public override void OnUpdateBacklightObject(int indx)
	{
		aux.Singleton<ToolTip>.Instance.BacklightObjectIndex = indx;
	}

	/// <summary>
	/// Flags come from the master player's properties and are used only if their count matches. A
	/// malformed buffer throws and is swallowed, so the current highlights stay as they are.
	/// </summary>
	public override void OnUpdateBacklightObjects(byte[] buf)
	{
		try
		{
			var parser = ObjInts.Deserialize(buf);
			var highlightedObjsWithColors = parser.val;
			byte[] auxData = null;
			var player = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
			if (player != null && player.CustomProperties.ContainsKey(CUSTOM_PROP_BACKLIGHT_INDXS2))
			{
				auxData = player.CustomProperties[CUSTOM_PROP_BACKLIGHT_INDXS2].asBytes;
			}

			UpdateHighlightedObjects(highlightedObjsWithColors, auxData);
		}
		catch
		{
		}
	}

	/// <summary>
	/// In forced VR, showing the tooltip while it is inactive first reveals a hidden GUI.
	/// </summary>
	public override void OnUpdateShowObjectInfo(int state)
	{
		if ((VRManager.VRForced) && (!Singleton<ToolTip>.Instance.IsActive) && state == 1)
			Singleton<VRGUI>.Instance.ShowGuiIfItsHidden(true);
		aux.Singleton<ToolTip>.Instance.SetVisibleSilently(state == 1);
	}

	/// <summary>
	/// The change is applied with silent set to true. Parse errors leave clipping unchanged.
	/// </summary>
	public override void OnUpdateClipping(byte[] buf)
	{
		if (SceneBuilder2.Instance != null)
		{
			try
			{
				var parser = ObjFloats.Deserialize(buf);
				List<float> list = parser.val;
				UpdateClipping(list, true);

				SceneBuilder2.Instance.renderDisableScreenshotRequest();
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Picks the clipping type by list length: 7 gives a plane with the gizmo position, 15 gives a
	/// three-plane cube, null or empty turns clipping off. Any other length is ignored.
	/// </summary>
	void UpdateClipping(System.Collections.Generic.List<float> list, bool silent)
	{
		if (list != null && list.Count > 0)
		{
			if (list.Count == 7)
			{
				SceneBuilder2.Instance.SetClippingPlane(
					new UnityEngine.Vector3(list[0], list[1], list[2]), list[3], silent);
				aux.Singleton<SectionCut>.Instance.ChangeCutGizmoPosition(
					new UnityEngine.Vector3(list[4], list[5], list[6]));
			}
			else if (list.Count == 15)
			{
				int idx = 0;
				var n1 = new UnityEngine.Vector3(list[idx], list[idx + 1], list[idx + 2]);
				var d1 = list[idx + 3];
				var d2 = list[idx + 4];
				idx += 5;
				var n2 = new UnityEngine.Vector3(list[idx], list[idx + 1], list[idx + 2]);
				var d3 = list[idx + 3];
				var d4 = list[idx + 4];
				idx += 5;
				var n3 = new UnityEngine.Vector3(list[idx], list[idx + 1], list[idx + 2]);
				var d5 = list[idx + 3];
				var d6 = list[idx + 4];
				Singleton<SectionCube>.Instance.SetSectionCube(n1, d1, d2, n2, d3, d4, n3, d5, d6, silent);
			}
		}
		else
		{
			SceneBuilder2.Instance.DisableClipping(silent);
		}
	}

	/// <summary>
	/// The position is taken from the master's position key. If that key is missing, the zero
	/// vector is used.
	/// </summary>
	public override void OnUpdateSheetPort(byte[] buf)
	{
		try
		{
			var parser = SheetPort.Deserialize(buf);
			string sheetId = parser.SheetId;
			string portId = parser.PortId;
			UnityEngine.Vector3 pos = new UnityEngine.Vector3();
			var player = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
			if (player != null && player.CustomProperties.ContainsKey(CUSTOM_PROP_SHEET_PORT_POS))
			{
				byte[] bufpos = player.CustomProperties[CUSTOM_PROP_SHEET_PORT_POS].asBytes;
				var lpos = ObjFloats.Deserialize(bufpos).val;
				pos = new UnityEngine.Vector3(lpos[0], lpos[1], lpos[2]);
			}

			aux.Singleton<SceneSheet>.Instance.SetSheetFromCameraShare(sheetId, portId, pos);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Reads the first three floats as a position. A shorter list throws and is swallowed.
	/// </summary>
	public override void OnUpdateSheetPortPosition(byte[] buf)
	{
		try
		{
			var parser = ObjFloats.Deserialize(buf);
			var list = parser.val;
			UnityEngine.Vector3 pos = new UnityEngine.Vector3(list[0], list[1], list[2]);
			aux.Singleton<SceneSheet>.Instance.PositionSheet(pos);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Ignored while a project is opening.
	/// </summary>
	protected override void OnProject_Operation(ProjectOperation op)
	{
		if (aux.Singleton<ProjectOpener>.Instance.Buzy)
			return;

		switch (op.code)
		{
			case ProjectOperation.Code.UPDATE:
				aux.Singleton<RevisionControl>.Instance.Request_BackgroudUpdateProject();
				break;
			case ProjectOperation.Code.CHECK_PERMISSION:
				LoadedProject.CheckPermissionAsync();
				break;
			case ProjectOperation.Code.CHANGE_PERMISSION:
				vim.Marker.api.TeamAndPermissionUpdate();
				if (project.settings.ProjectRights.IsActive)
				{
					project.settings.ProjectRights.Instance.requestUpdateUsers();
				}

				break;
		}
	}

	/// <summary>
	/// Any license operation refreshes the rights view when it is active; only the two listed codes
	/// also update permissions.
	/// </summary>
	protected override void OnLicense_Operation(LicenseOperation op)
	{
		if (aux.Singleton<ProjectOpener>.Instance.Buzy)
			return;
		switch (op.code)
		{
			case LicenseOperation.Code.LICENSE_PERMISSION:
			case LicenseOperation.Code.LICENSE_ORG_USER_ADD:
				if (vim.Marker.api.IsOpen())
				{
					vim.Marker.api.PermissionUpdate();
				}
				break;
		}

		if (project.settings.ProjectRights.IsActive)
		{
			project.settings.ProjectRights.Instance.requestUpdateRights();
		}
	}

	/// <summary>
	/// Only RENEW is handled, and the projects screen is rebuilt only while it is visible.
	/// </summary>
	protected override void OnMail_Operation(MailOperation op)
	{
		switch (op.code)
		{
			case MailOperation.Code.RENEW:
				var pv = aux.Singleton<ui.screens.gallery.mvc.ProjectsScreen>.Instance.Controller;
				if (pv.IsVisible)
				{
					pv.Rebuild();
				}

				break;
		}
	}

#endregion

	/// <summary>
	/// Null and local projects leave the skip flag untouched. Otherwise it is set when
	/// LastConnected is true and cleared when false.
	/// </summary>
	public void OnLoadedProject(ralveto.Project project)
	{
		if (project == null)
			return;
		if (project.IsLocal)
			return;
		//To avoid multiple load project request - we skip first OnRoomReady when going online
		if (amazon.lib.Web.LastConnected)
		{
			ignoteFirstOnRoomReadyEstablished = true;
		}
		else
		{
			ignoteFirstOnRoomReadyEstablished = false;
		}
	}

	/// <summary>
	/// The skip is consumed once, so later restores still trigger updates.
	/// </summary>
	void onRoomReadyEstablished()
	{
		//skip first network restore connection
		if (ignoteFirstOnRoomReadyEstablished)
		{
			ignoteFirstOnRoomReadyEstablished = false;
			return;
		}

		// Queued for the main thread, and the busy check runs when the action executes, not when
		// it is queued.
		MainThreadActions.Add(() =>
		{
			if (!aux.Singleton<ProjectOpener>.Instance.Buzy)
			{
				aux.Singleton<RevisionControl>.Instance.Request_BackgroudUpdateProject();
			}
		});
	}

	/// <summary>
	/// Three paths. Entering Slave or Master from Free saves each local setting; for Slave it then
	/// copies the master's value. Leaving Slave for Free restores the saved values. Master to Free
	/// restores nothing, because a master's own values were never replaced.
	/// </summary>
	protected override void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state)
	{
		base.OnCameraShare_LocalUser_State(state);
		// Only the Slave, Master and Free states are handled; all other states return here.
		if (state != NetworkUser.CameraShareState.Slave && state != NetworkUser.CameraShareState.Master)
		{
			if (state != NetworkUser.CameraShareState.Free)
				return;
		}

		if (state == NetworkUser.CameraShareState.Master)
		{
			cameraPostChangedTime = UnityEngine.Time.realtimeSinceStartup;
		}

		// The local view is saved only when first joining a share from Free, so moving between
		// share states does not overwrite the saved view with shared values.
		if (state != NetworkUser.CameraShareState.Free && LocalUser.CameraShare_StatePrev == NetworkUser.CameraShareState.Free)
		{
			//store
			if (aux.Singleton<NetworkControl>.Instance != null)
			{
				// The layer table is saved and copied only when the NetworkControl singleton
				// exists.
				freeLayersTablePacketStates = aux.Singleton<LayersTable>.Instance.GetToPackedStates();
				if (state == NetworkUser.CameraShareState.Slave)
				{
					var player = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
					if (player != null && player.CustomProperties.ContainsKey(CUSTOM_PROP_LAYERS))
					{
						byte[] buf = player.CustomProperties[CUSTOM_PROP_LAYERS].asBytes;
						var parser = new LayersTable.PacketStates(buf);
						aux.Singleton<LayersTable>.Instance.SetFromPackedStates(parser, true);
					}
				}
			}

			if (state == NetworkUser.CameraShareState.Slave)
			{
				var player = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
				if (player != null && player.CustomProperties.ContainsKey(CUSTOM_PROP_ISOLATE))
				{
					bool isolate = player.CustomProperties[CUSTOM_PROP_ISOLATE].asBool.val;
					SceneBuilder2.doRender = !isolate;
				}
			}

			// For each setting, the local value is saved before the master's value overwrites it,
			// so the restore gets the user's own value.
			freeFOV = aux.Singleton<SettingsService>.Instance.CurrentSettings.FOV;
			if (state == NetworkUser.CameraShareState.Slave)
			{
				var player = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
				if (player != null && player.CustomProperties.ContainsKey(CUSTOM_PROP_FOV))
				{
					var x = player.CustomProperties[CUSTOM_PROP_FOV].asFloat.val;
					aux.Singleton<SettingsService>.Instance.CurrentSettings.FOV = x;
				}
			}

			freeDist = aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance;
			if (state == NetworkUser.CameraShareState.Slave)
			{
				var player = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
				if (player != null && player.CustomProperties.ContainsKey(CUSTOM_PROP_VIS_DIST))
				{
					var x = player.CustomProperties[CUSTOM_PROP_VIS_DIST].asFloat.val;
					aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance = x;
				}
			}

			freeCameraHeight = aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
			if (state == NetworkUser.CameraShareState.Slave)
			{
				var player = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
				if (player != null && player.CustomProperties.ContainsKey(CUSTOM_PROP_CAM_HEIGHT))
				{
					var x = player.CustomProperties[CUSTOM_PROP_CAM_HEIGHT].asFloat.val;
					aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = x;
				}
			}

			if (state == NetworkUser.CameraShareState.Slave)
			{
				var player = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
				if (player != null)
				{
					// The backlight index and highlights are not saved; leaving Slave clears them
					// instead.
					if (player.CustomProperties.ContainsKey(CUSTOM_PROP_BACKLIGHT_INDX))
					{
						var x = player.CustomProperties[CUSTOM_PROP_BACKLIGHT_INDX].asInt.val;
						aux.Singleton<ToolTip>.Instance.BacklightObjectIndex = x;
					}

					if (player.CustomProperties.ContainsKey(CUSTOM_PROP_BACKLIGHT_INDXS))
					{
						var x = player.CustomProperties[CUSTOM_PROP_BACKLIGHT_INDXS].asBytes;
						try
						{
							var parser = ObjInts.Deserialize(x);
							var highlightedObjsWithColors = parser.val;
							byte[] auxData = null;
							if (player.CustomProperties.ContainsKey(CUSTOM_PROP_BACKLIGHT_INDXS2))
							{
								auxData = player.CustomProperties[CUSTOM_PROP_BACKLIGHT_INDXS2].asBytes;
							}

							UpdateHighlightedObjects(highlightedObjsWithColors, auxData);
						}
						catch
						{
						}
					}
				}
			}

			if (state == NetworkUser.CameraShareState.Slave)
			{
				var player = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
				if (player != null && player.CustomProperties.ContainsKey(CUSTOM_PROP_SHOW_OBJECT_INFO))
				{
					var x = player.CustomProperties[CUSTOM_PROP_SHOW_OBJECT_INFO].asInt.val;
					aux.Singleton<ToolTip>.Instance.IsActive = (x == 1);
				}
			}

			// freeClipping needs IsSectionClipping to be true, so a cube is saved only when that
			// flag is set along with IsClippingCube.
			if (SceneBuilder2.Instance != null)
			{
				freeClipping = SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsSectionClipping;
				freeIsClippingCube = SceneBuilder2.Instance.IsClippingCube;
				if (freeClipping)
				{
					if (freeIsClippingCube)
						freeClippingBox = SceneBuilder2.Instance.clippingBox.Clone();
					else
					{
						freeClippingPlane = SceneBuilder2.Instance.ClippingPlane;
						freeClippingPoint = Singleton<SectionCut>.Instance.GetCutGizmoPosition();
					}
				}

				if (state == NetworkUser.CameraShareState.Slave)
				{
					var player = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
					if (player != null && player.CustomProperties.ContainsKey(CUSTOM_PROP_SECTIONCUT))
					{
						byte[] buf = player.CustomProperties[CUSTOM_PROP_SECTIONCUT].asBytes;
						try
						{
							var parser = ObjFloats.Deserialize(buf);
							var list = parser.val;
							UpdateClipping(list, false);
						}
						catch
						{
						}
					}
				}
			}

			//SectionSheet
			if (Singleton<SceneSheet>.Instance.IsActive())
			{
				freeSheetPort.SheetId = Singleton<SceneSheet>.Instance.currentSSheet.guid;
				freeSheetPort.PortId = Singleton<SceneSheet>.Instance.sheetPort.Id;
				freeSheetPortPosition = aux.Singleton<SceneSheet>.Instance.GetSheetContainer().position;
			}
			else
			{
				freeSheetPort.SheetId = null;
			}

			if (state == NetworkUser.CameraShareState.Slave)
			{
				var player = CurrentEvvirelRoom.GetPlayer(LocalEvvirelPlayer.MasterCameraActorID);
				if (player != null && player.CustomProperties.ContainsKey(CUSTOM_PROP_SHEET_PORT))
				{
					byte[] buf = player.CustomProperties[CUSTOM_PROP_SHEET_PORT].asBytes;
					// Reuses the incoming handler, so the master's position key is read the same
					// way.
					OnUpdateSheetPort(buf);
				}
			}
		}
		else if (state == NetworkUser.CameraShareState.Free && LocalUser.CameraShare_StatePrev == NetworkUser.CameraShareState.Slave)
		{
			// Restore order mirrors the save. Highlights and tooltip are cleared, not restored,
			// and isolate is switched off.
			if (aux.Singleton<NetworkControl>.Instance != null)
			{
				aux.Singleton<LayersTable>.Instance.SetFromPackedStates(freeLayersTablePacketStates, true);
			}

			SceneBuilder2.doRender = true;
			aux.Singleton<SettingsService>.Instance.CurrentSettings.FOV = freeFOV;
			aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance = freeDist;
			aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = freeCameraHeight;

			aux.Singleton<ToolTip>.Instance.BacklightObjectIndex = -1;
			UpdateHighlightedObjects(new List<int>(), null);
			aux.Singleton<ToolTip>.Instance.IsActive = false;
			if (SceneBuilder2.Instance != null)
			{
				var qq = new System.Collections.Generic.List<float>();
				if (freeClipping)
				{
					if (freeIsClippingCube)
					{
						qq.AddRange(GetDataFromCube(freeClippingBox));
					}
					else
					{
						qq.AddRange(GetDataFromPlane(freeClippingPlane, freeClippingPoint));
					}
				}

				// An empty list disables clipping when none was saved.
				UpdateClipping(qq, false);
			}

			aux.Singleton<SceneSheet>.Instance.SetSheetFromCameraShare(freeSheetPort.SheetId, freeSheetPort.PortId, freeSheetPortPosition);
		}
	}

	/// <summary>
	/// Pairs of index and packed color. auxData is kept only when it has exactly one byte per pair;
	/// otherwise flags are inferred from the color. An empty list or an odd count removes all
	/// highlighting.
	/// </summary>
	private void UpdateHighlightedObjects(List<int> highlightedObjsWithColors, byte[] auxData)
	{
		bool len4 = false;
		if (auxData != null)
		{
			len4 = highlightedObjsWithColors.Count == auxData.Length * 2;
			if (!len4)
			{
				auxData = null;
			}
		}

		if (highlightedObjsWithColors == null || highlightedObjsWithColors.Count == 0)
		{
			Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
			return;
		}

		if (highlightedObjsWithColors.Count % 2 != 0)
		{
			Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
			return;
		}

		bool opaque = Singleton<ClashToolbar>.Instance.RedClashOpaque;
		var l = new List<ObjectHighlighter.HighlightData>();
		for (int i = 0; i < highlightedObjsWithColors.Count / 2f; i++)
		{
			var index = highlightedObjsWithColors[2 * i];
			var serializedColor = highlightedObjsWithColors[2 * i + 1];
			SceneBuilder2.ObjectColliderMem objectColliderMem = null;
			if (SceneBuilder2.Instance != null)
			{
				objectColliderMem =
					SceneBuilder2.Instance.GetObjectColliderMemByIndex(index);
			}

			// Objects that cannot be found are skipped, but auxData is still indexed by pair
			// number, so flags stay aligned with their pairs.
			if (objectColliderMem == null)
				continue;
			var color = DeserializeColor(serializedColor);
			bool clash;
			if (len4)
			{
				clash = ((auxData[i] & 1)) != 0;
				opaque = ((auxData[i] & 2)) != 0;
			}
			else
			{
				// Without flags, pure red or pure green counts as a clash, and only red can be
				// opaque, as set by RedClashOpaque. Example: 0xFF0000 decodes to (1, 0, 0), which
				// equals Color.red.
				clash = (color == UnityEngine.Color.red || color == UnityEngine.Color.green);
				if (clash)
				{
					opaque = Singleton<ClashToolbar>.Instance.RedClashOpaque && color == UnityEngine.Color.red;
				}
				else
				{
					opaque = false;
				}
			}

			l.Add(new ObjectHighlighter.HighlightData(objectColliderMem, color, clash, opaque));
		}

		Singleton<ObjectHighlighter>.Instance.HighLightObjects(l);
	}

	/// <summary>
	/// Sends each highlighted object as an index and color pair, plus a flag byte: bit 1 marks a
	/// clash, bit 2 opaque. Nothing is sent while SceneBuilder2 is missing.
	/// </summary>
	void HighlightingChanged()
	{
		var list = new List<int>();
		var listBytes = new List<byte>();
		var hashtable = Singleton<ObjectHighlighter>.Instance.GetCurrentHightedObjects();
		if (SceneBuilder2.Instance == null)
			return;
		foreach (var kv in hashtable)
		{
			var hl = kv.Value;
			var index = SceneBuilder2.Instance
				.GetObjectIndex(kv.Key);
			list.Add(index);
			var serializedColor = SerializeColor(hl.color);
			list.Add(serializedColor);
			byte bt = 0;
			if (hl.clash)
			{
				bt |= 1;
			}

			if (hl.opaque)
			{
				bt |= 2;
			}

			listBytes.Add(bt);
		}

		OnBacklightObjectsChanged(list, listBytes);
	}

	/// <summary>
	/// Packs channels in the 0..1 range into 0xRRGGBB; alpha is dropped. Convert.ToInt32 rounds
	/// half to even. Example: (1, 0.5, 0) gives 255, 128, 0, which is 16744448.
	/// </summary>
	int SerializeColor(UnityEngine.Color color)
	{
		int r = System.Convert.ToInt32(255f * color.r);
		int g = System.Convert.ToInt32(255f * color.g);
		int b = System.Convert.ToInt32(255f * color.b);

		return (r << 16) + (g << 8) + b;
	}

	/// <summary>
	/// Reverses SerializeColor with alpha set to 1. Example: 16744448 gives 255, 128, 0, which is
	/// (1, 0.502, 0).
	/// </summary>
	UnityEngine.Color DeserializeColor(int bigint)
	{
		int r = ((bigint >> 16) & 0xff);
		int g = ((bigint >> 8) & 0xff);
		int b = ((bigint >> 0) & 0xff);
		return new UnityEngine.Color(r / 255f, g / 255f, b / 255f);
	}
}
