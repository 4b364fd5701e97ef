using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ViewerStart
{
	/// <summary>
	/// The viewer's start: it does the engine's part that the first scene did. It creates the scene's objects with the
	/// project's own scripts, wires the fields the editor used to wire, wakes them and runs the frame loop until the
	/// program quits. The command line stays as it is: Platform reads it (Environment.GetCommandLineArgs).
	/// </summary>
	public static partial class Program
	{
		/// <summary>
		/// The first scene's scripts, in the order they wake: the startup settings first (Platform reads them), the main
		/// Platform script last (its Awake reaches the others). Every other screen of the viewer joins just before Platform.
		/// </summary>
		static readonly string[] firstScene =
		{
			"StartupSettingsManager", "ApplicationQuitter", "FeaturesController", "SceneLoader", "SettingsService", "LocalizationImpl",
			"RevisionControl", "AccountController", "LastLoginSaver", "ProjectManager", "ProjectOpener", "NetworkControl", "InputHelper",
			"HotkeysController", "RetinaSupport", "FocusManager", "CursorManager", "ToolTip", "TooltipManager",
			"MessageBoxWindow", "ProgressScreenController", "LicensesHelper", "StatisticsManager", "Updater", "UpdaterMessageBox",
			"ActivityHost", "FeaturesHlp", "NavigationManager", "CameraOptimizer", "ObjectHighlighter", "Backlighter", "SplashSkyboxController",
			"LayersTable", "RoomsManager", "RoomsProvider", "Markers2", "MarkersStash", "MarkerFilers", "MarkerScreenshot", "GUIMarkers",
			"GUIMarkersList", "GUIMarkerChat", "GUICreateIssueMarkup", "GUIFlash", "AttachmentsStorage", "DocumentsTagsManager", "DocumentRevisions",
			"TilesTextureCache", "SceneSheet", "SheetsImport", "SheetExporter", "ZoomSheetsHandler", "Ruler", "SectionCut", "SectionCube",
			"ScreenshotMaker", "ScreenBaker", "PhotoTaker", "WebCameraPhotoTaker", "VideoTrackExporter", "TrackingPresenter", "AudioPlayer",
			"NotificationBuilder", "NotificationViewer", "LocationService", "LocationController", "FullTeamController", "ProjectSaveAsMessage",
			"SettingsLayout", "SuperTopToolbar", "MainToolbar", "MainMenu", "ObjectsSearchImpl", "ToggleIssueModes", "ClashToolbar",
			"IssueTrackerScreen", "InputmodeSelector", "AttachPictureWindow", "ClicksBlockerPanel5", "MarkupEditText", "MarkupManager", "BottomPanel",
			"RightPanel", "LeftPanel", "CollaborationListOfUsers", "NumberOfUsersInCameraShareRoom",
			"MinimapController", "LayersWindow", "LayerItemsWindow", "RoomsWindow", "RoomsInScene", "RoomsInScene5",
			"ViewPointsPanel", "VRManager", "ViewerVRGUI", "ViveControllersInput", "ViewerIglooControllerBridge", "ArrowsSlaveVRCanves",
			"CameraShareSlaveVRCanvas", "LoginScreen", "ProfileScreen", "ProjectsScreen", "SceneScreen", "SelectNavigationModeScreen",
			"NavigationTutorialScreen", "SheetFullViewScreen", "DocumentsGallery", "AttachmentsScreen", "AttachmentFullViewScreen",
			"VideoTracksScreen", "VideoTrackFullViewScreen", "NewProjectScreen", "ScenesAndScheluderProjectScreen", "UserRightLevelScreen",
			"ManageRightLevelScreen", "ProjectOptimizationTab", "Platform",
		};

		/// <summary>
		/// The scene's layout: the scripts on the scene's root, which is the GUI root (LayoutManager requires the iGUIRoot); on
		/// the camera rig "Player", which the camera moves (CameraCursorController marks it) and which turns left and right; and
		/// on its camera "MainCamera", which carried the image effects and turns up and down.
		/// </summary>
		static readonly string[] onRoot = { "LayoutManager" };
		static readonly string[] onRig = { "AdvancedCamera", "KeyboardMouseInput", "MouseLookAdvanced", "CameraCursorController" };
		static readonly string[] onCamera = { "EffectsService", "MouseLookAdvanced" };

		/// <summary>Base classes whose every concrete subclass is a screen of the first scene.</summary>
		static readonly string[] screenBases = { "ui.common.Screen", "ui5.Screen5", "ui.screens.PanelChild" };

		/// <summary>
		/// The type the scene used where a script names a base type: the iGUI element a script works with holds the elements
		/// of its fields (a container), text controls were one-line fields and uGUI graphics images.
		/// </summary>
		static readonly Dictionary<Type, Type> sceneTypes = new Dictionary<Type, Type>
		{
			{ typeof(iGUI.iGUIElement), typeof(iGUI.iGUIContainer) },
			{ typeof(ui.text.TextControl), typeof(ui.text.OnelineField) },
			{ typeof(UnityEngine.UI.Graphic), typeof(UnityEngine.UI.Image) },
		};

		/// <summary>How deep placeholders are made for the fields of placeholders (a serializable class is no level).</summary>
		const int wiringDepth = 5;

		/// <summary>The scene's objects, the project's scripts first made for the scene (depth 0) or for a field (depth 1..).</summary>
		static readonly List<KeyValuePair<Component, int>> work = new List<KeyValuePair<Component, int>>();
		static readonly HashSet<Component> known = new HashSet<Component>();

		/// <summary>The scripts the scene names (the layout's and firstScene's, the screens) and its camera.</summary>
		static readonly List<Component> sceneScripts = new List<Component>();

		/// <summary>The objects of the prefabs made for prefab fields (not in the scene).</summary>
		static readonly HashSet<GameObject> prefabs = new HashSet<GameObject>();

		public static int Main(string[] args)
		{
			Load();
			EngineLoop.Run();
			// As the engine's player does, the process ends with the loop, whatever threads the scripts left running.
			Environment.Exit(0);
			return 0;
		}

		/// <summary>
		/// Creates the first scene: every object under one inactive root, so that no script wakes before the whole scene
		/// exists and is wired; then the root is activated, which sends Awake and OnEnable in scene order.
		/// </summary>
		public static GameObject Load()
		{
			Assembly ui = Assembly.Load("ui");
			var root = new GameObject("Scene");
			root.SetActive(false);
			foreach (string name in onRoot)
				sceneScripts.Add(AddScript(root, FindScript(ui, name), 0));

			var rig = NewObject("Player", root.transform);
			var mainCamera = NewObject("MainCamera", rig.transform);
			sceneScripts.Add(mainCamera.AddComponent<Camera>());
			foreach (string name in onRig)
				sceneScripts.Add(AddScript(rig, FindScript(ui, name), 0));
			foreach (string name in onCamera)
				sceneScripts.Add(AddScript(mainCamera, FindScript(ui, name), 0));
			var pitch = mainCamera.GetComponent<MouseLookAdvanced>();
			if (pitch != null)
				pitch.axes = MouseLookAdvanced.RotationAxes.MouseY;

			var types = new List<Type>();
			foreach (string name in firstScene)
			{
				Type type = FindScript(ui, name);
				if (type == null)
					Debug.LogWarning("first scene: no script " + name);
				else
					types.Add(type);
			}
			var screens = new List<Type>();
			foreach (string name in screenBases)
			{
				Type screenBase = ui.GetType(name);
				if (screenBase == null)
					continue;
				foreach (Type type in ui.GetTypes())
					if (!type.IsAbstract && !type.ContainsGenericParameters && screenBase.IsAssignableFrom(type) && !types.Contains(type) && !screens.Contains(type))
						screens.Add(type);
			}
			screens.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
			int platform = types.FindIndex(t => t.Name == "Platform");
			types.InsertRange(platform < 0 ? types.Count : platform, screens);

			foreach (Type type in types)
				if (!sceneScripts.Exists(c => c.GetType() == type))
					sceneScripts.Add(AddScript(NewObject(type.Name, root.transform), type, 0));
			for (int i = 0; i < work.Count; i++)
				Wire(work[i].Key, work[i].Key, work[i].Value);
			JoinGui();

			HideScreens(work);
			root.SetActive(true);
			ReportSceneLoaded();
			return root;
		}

		/// <summary>The scene held its screens hidden; each one shows itself when the state machine reaches it (Program.2.cs).</summary>
		static partial void HideScreens(List<KeyValuePair<Component, int>> scripts);

		/// <summary>The console tells when a scene is loaded (Program.2.cs).</summary>
		static partial void ReportSceneLoaded();

		static Type FindScript(Assembly ui, string name)
		{
			foreach (Type type in ui.GetTypes())
				if (type.Name == name && typeof(MonoBehaviour).IsAssignableFrom(type) && !type.IsAbstract)
					return type;
			return null;
		}

		/// <summary>The scene's own script of that type (or its camera), as the editor linked it.</summary>
		static Component FindInScene(Type type)
		{
			if (type != typeof(Camera) && type.Assembly != typeof(Platform).Assembly)
				return null;
			return sceneScripts.Find(type.IsInstanceOfType);
		}

		/// <summary>A new object under a parent; under a prefab it belongs to the prefab.</summary>
		static GameObject NewObject(string name, Transform parent)
		{
			bool prefab = parent != null && prefabs.Contains(parent.gameObject);
			GameObject go = prefab ? GameObject.CreatePrefab(name) : new GameObject(name);
			if (prefab)
				prefabs.Add(go);
			if (parent != null)
				go.transform.SetParent(parent, false);
			return go;
		}

		static void Add(Component c, int depth)
		{
			if (c != null && known.Add(c))
				work.Add(new KeyValuePair<Component, int>(c, depth));
		}

		/// <summary>
		/// Adds a script with the components it reads from its own object, then every project script now on the object
		/// (those that [RequireComponent] added too) joins the scripts to wire.
		/// </summary>
		static Component AddScript(GameObject go, Type type, int depth)
		{
			if (type == null)
				return null;
			foreach (Type need in OwnComponents(type))
				if (go.GetComponent(need) == null)
					go.AddComponent(SceneType(need));
			Component script = go.AddComponent(type);
			foreach (Component c in go.GetComponents<Component>())
				if (c is MonoBehaviour)
					Add(c, depth);
			return script;
		}

		static Type SceneType(Type type)
		{
			Type used;
			return sceneTypes.TryGetValue(type, out used) ? used : type;
		}

		static readonly Dictionary<Type, List<Type>> ownComponents = new Dictionary<Type, List<Type>>();

		/// <summary>
		/// What a script reads from its own object (this.GetComponent&lt;T&gt;(), gameObject.GetComponent&lt;T&gt;(), its
		/// transform as a RectTransform) or requires ([RequireComponent]): in the scene it sat on an object that had them.
		/// The most derived types come first, so that one component serves the script's reads of its base types.
		/// </summary>
		static List<Type> OwnComponents(Type script)
		{
			List<Type> found;
			if (ownComponents.TryGetValue(script, out found))
				return found;
			found = new List<Type>();
			foreach (RequireComponent req in script.GetCustomAttributes(typeof(RequireComponent), true))
				found.AddRange(new[] { req.m_Type0, req.m_Type1, req.m_Type2 }.Where(t => t != null));
			for (Type type = script; type != null && type.Assembly == script.Assembly; type = type.BaseType)
				foreach (Type t in new[] { type }.Concat(type.GetNestedTypes(BindingFlags.NonPublic).Where(n => n.Name.StartsWith("<"))))
					foreach (MethodBase method in t.GetMethods(Declared).Cast<MethodBase>().Concat(t.GetConstructors(Declared)))
						ReadsOfOwnObject(method, found);
			found = found.Select(SceneType).Where(t => typeof(Component).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters).Distinct().ToList();
			found.Sort((a, b) => Depth(b).CompareTo(Depth(a)));
			ownComponents[script] = found;
			return found;
		}

		const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		static int Depth(Type type)
		{
			int depth = 0;
			for (; type != null; type = type.BaseType)
				depth++;
			return depth;
		}

		/// <summary>Reads the method's code for GetComponent&lt;T&gt;() called on this (or its game object or transform) and RectTransform casts.</summary>
		static void ReadsOfOwnObject(MethodBase method, List<Type> found)
		{
			MethodBody body;
			try { body = method.GetMethodBody(); }
			catch (Exception) { return; }
			if (body == null)
				return;
			byte[] il = body.GetILAsByteArray();
			Type[] typeArgs = method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
			Type[] methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;
			for (int i = 1; i + 4 < il.Length; i++)
			{
				byte op = il[i];
				if (op != 0x28 && op != 0x6F && op != 0x74 && op != 0x75)   // call, callvirt, castclass, isinst
					continue;
				int token = BitConverter.ToInt32(il, i + 1);
				try
				{
					if (op == 0x74 || op == 0x75)
					{
						if (method.Module.ResolveType(token, typeArgs, methodArgs) == typeof(RectTransform))
							found.Add(typeof(RectTransform));
						continue;
					}
					if ((token >> 24) != 0x2B)   // a generic method instance
						continue;
					var called = method.Module.ResolveMethod(token, typeArgs, methodArgs) as MethodInfo;
					if (called == null || called.Name != "GetComponent" || !called.IsGenericMethod || !OnOwnObject(method, il, i, typeArgs, methodArgs))
						continue;
					Type wanted = called.GetGenericArguments()[0];
					if (!wanted.IsGenericParameter)
						found.Add(wanted);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>True when the call at il[at] is made on this script, its gameObject or its transform (in an iterator or lambda: the script it belongs to).</summary>
		static bool OnOwnObject(MethodBase method, byte[] il, int at, Type[] typeArgs, Type[] methodArgs)
		{
			if (il[at - 1] == 0x02)   // ldarg.0
				return !method.DeclaringType.Name.StartsWith("<");
			if (at < 7 || il[at - 7] != 0x02)
				return false;
			int token = BitConverter.ToInt32(il, at - 5);
			if (il[at - 6] == 0x7B)   // ldfld <>4__this
				return method.Module.ResolveField(token, typeArgs, methodArgs).Name.EndsWith("__this");
			if (il[at - 6] != 0x28 && il[at - 6] != 0x6F)
				return false;
			string name = method.Module.ResolveMethod(token, typeArgs, methodArgs).Name;
			return (name == "get_gameObject" || name == "get_transform") && !method.DeclaringType.Name.StartsWith("<");
		}

		/// <summary>
		/// Gives each empty serialized field what the engine's serializer gave it: the scene's script of the field's type,
		/// else a plain object of that type (a child object carrying the component, a blank asset; for a prefab field an
		/// inactive template outside the scene), an empty string, array or list, or a new instance of a serializable class.
		/// New components are wired in turn, up to wiringDepth. A field that the script fills itself when it is null stays null.
		/// </summary>
		static void Wire(object target, Component owner, int depth)
		{
			for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsInitOnly || field.IsNotSerialized || !(field.IsPublic || field.IsDefined(typeof(SerializeField), true)))
						continue;
					if (field.GetValue(target) != null || FilledByCode(field))
						continue;
					object value = Placeholder(field.FieldType, field.Name, owner, depth);
					if (value != null)
						field.SetValue(target, value);
				}
		}

		static object Placeholder(Type type, string name, Component owner, int depth)
		{
			try
			{
				if (type == typeof(string))
					return string.Empty;
				if (type.IsArray)
					return Array.CreateInstance(type.GetElementType(), 0);
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
					return Activator.CreateInstance(type);
				// A script of the scene itself is what the editor linked.
				if (typeof(Component).IsAssignableFrom(type))
				{
					Component linked = FindInScene(type);
					if (linked != null)
						return linked;
				}
				type = SceneType(type);
				if (depth >= wiringDepth || type.IsAbstract || type.IsInterface || type.ContainsGenericParameters)
					return null;
				bool prefab = name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;
				if (type == typeof(GameObject) || type == typeof(Transform) || typeof(Component).IsAssignableFrom(type))
				{
					GameObject go = prefab ? GameObject.CreatePrefab(name) : NewObject(name, owner.transform);
					if (prefab)
						prefabs.Add(go);
					if (type == typeof(GameObject))
					{
						// a blank prefab is a blank model
						if (prefab)
						{
							go.AddComponent<MeshFilter>();
							go.AddComponent<MeshRenderer>();
						}
						return go;
					}
					if (type == typeof(Transform))
						return go.transform;
					return AddScript(go, type, depth + 1);
				}
				if (typeof(UnityEngine.Object).IsAssignableFrom(type))
					return Blank(type);
				if (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type)
					&& type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
				{
					object value = Activator.CreateInstance(type, true);
					Wire(value, owner, depth);
					return value;
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning("first scene: no placeholder for " + owner.GetType().Name + "." + name + " (" + type.Name + "): " + e.Message);
			}
			return null;
		}

		static readonly Dictionary<Type, HashSet<FieldInfo>> filledByCode = new Dictionary<Type, HashSet<FieldInfo>>();

		/// <summary>
		/// True when the field's own class sets it after finding it null (if (field == null) field = ...): the scene left it empty.
		/// </summary>
		static bool FilledByCode(FieldInfo field)
		{
			Type type = field.DeclaringType;
			HashSet<FieldInfo> filled;
			if (!filledByCode.TryGetValue(type, out filled))
			{
				var compared = new HashSet<FieldInfo>();
				var stored = new HashSet<FieldInfo>();
				foreach (MethodBase method in type.GetMethods(Declared).Concat(type.GetNestedTypes(BindingFlags.NonPublic).SelectMany(n => n.GetMethods(Declared))))
				{
					MethodBody body = method.GetMethodBody();
					byte[] il = body == null ? new byte[0] : body.GetILAsByteArray();
					for (int i = 0; i + 11 < il.Length; i++)
						try
						{
							if (il[i] == 0x7D && !LookupOnOwnObject(il, i))   // stfld
								stored.Add(method.Module.ResolveField(BitConverter.ToInt32(il, i + 1)));
							else if (il[i] == 0x7B && il[i + 5] == 0x14 && il[i + 6] == 0x28   // ldfld; ldnull; call op_Equality
								&& method.Module.ResolveMethod(BitConverter.ToInt32(il, i + 7)).Name == "op_Equality")
								compared.Add(method.Module.ResolveField(BitConverter.ToInt32(il, i + 1)));
						}
						catch (Exception)
						{
						}
				}
				compared.IntersectWith(stored);
				filledByCode[type] = filled = compared;
			}
			return filled.Contains(field);
		}

		/// <summary>True when the value stored at il[at] is what a call on this (or this.gameObject) returned: a lookup, not a new object.</summary>
		static bool LookupOnOwnObject(byte[] il, int at)
		{
			bool called = at >= 6 && (il[at - 5] == 0x28 || il[at - 5] == 0x6F);
			return called && (il[at - 6] == 0x02 || at >= 11 && il[at - 10] == 0x28 && il[at - 11] == 0x02);
		}

		/// <summary>
		/// The GUI asset draws (and gives typed text to) the elements that hang under the iGUIRoot through containers. An
		/// object that holds elements of the scene and is no element itself groups them: it gets a plain container that
		/// takes no mouse.
		/// </summary>
		static void JoinGui()
		{
			foreach (var item in work.ToArray())
				if (item.Key is iGUI.iGUIElement)
					for (Transform parent = item.Key.transform.parent; parent != null && parent.GetComponent<iGUI.iGUIElement>() == null; parent = parent.parent)
						parent.gameObject.AddComponent<iGUI.iGUIContainer>().ignoreMouseOver = true;
		}

		/// <summary>Missing art (texture, material, font, sprite ...): a blank object made by its shortest constructor.</summary>
		static object Blank(Type type)
		{
			ConstructorInfo best = null;
			foreach (ConstructorInfo ctor in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				if (best == null || ctor.GetParameters().Length < best.GetParameters().Length)
					best = ctor;
			if (best == null)
				return null;
			ParameterInfo[] parameters = best.GetParameters();
			var args = new object[parameters.Length];
			for (int i = 0; i < args.Length; i++)
			{
				Type p = parameters[i].ParameterType;
				args[i] = p == typeof(int) ? (object)1 : p.IsValueType ? Activator.CreateInstance(p) : null;
			}
			return best.Invoke(args);
		}
	}
}
