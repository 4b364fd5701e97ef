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
		/// Platform script (its Awake reaches the others) last but those that need what it makes. Every other screen of the
		/// viewer joins just before Platform.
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
			"RightPanel", "LeftPanel", "NumberOfUsersInCameraShareRoom",
			"MinimapController", "LayersWindow", "LayerItemsWindow", "RoomsWindow", "RoomsInScene", "RoomsInScene5",
			"ViewPointsPanel", "VRManager", "ViewerVRGUI", "ViveControllersInput", "ViewerIglooControllerBridge", "LoginScreen", "ProfileScreen", "ProjectsScreen", "SceneScreen", "SelectNavigationModeScreen",
			"NavigationTutorialScreen", "SheetFullViewScreen", "DocumentsGallery", "AttachmentsScreen", "AttachmentFullViewScreen",
			"VideoTracksScreen", "VideoTrackFullViewScreen", "NewProjectScreen", "ScenesAndScheluderProjectScreen", "UserRightLevelScreen",
			"ManageRightLevelScreen", "ProjectOptimizationTab", "Platform",
			// these take the network client, which Platform's Awake makes
			"CollaborationListOfUsers", "ArrowsSlaveVRCanves", "CameraShareSlaveVRCanvas",
		};

		/// <summary>
		/// The scene's layout: the scripts on the scene's root, which is the GUI root (LayoutManager requires the iGUIRoot); on
		/// the camera cursor, which a camera position given to the camera moves (CameraCursorController marks it: the camera's
		/// offset is its parent's local position, UnityHelpers.SetCameraTransformation); on the camera rig "Player" in it,
		/// which turns left and right; and on its camera "MainCamera", which carried the image effects and turns up and down.
		/// </summary>
		static readonly string[] onRoot = { "LayoutManager" };
		static readonly string[] onCursor = { "CameraCursorController" };
		static readonly string[] onRig = { "AdvancedCamera", "KeyboardMouseInput", "MouseLookAdvanced" };
		static readonly string[] onCamera = { "EffectsService", "MouseLookAdvanced" };

		/// <summary>
		/// Scripts that sit in a screen of the scene: the settings window's rows, each a toggle with its action; the galleries'
		/// builders.
		/// </summary>
		static readonly Dictionary<string, string[]> inScreens = new Dictionary<string, string[]>
		{
			{ "VideoTracksScreen", new[] { "VideoTracksBuilder" } },
			{ "AttachmentsScreen", new[] { "AttachmentsBuilder" } },
			{ "ProjectsScreen", new[] { "ProjectsBuilder" } },
			{ "SettingsWindow", new[] { "iGUIActionFogButtonClick2", "iGUIActionSSAOButtonClick2", "iGUIActionHDRButtonClick2",
				"iGUIActionSunShaftsButtonClick2", "iGUIActionGlassReflectionButtonClick2", "iGUIActionToneMappingButtonClick2",
				"iGUIActionDisableLightingButtonClick2", "iGUIActionInvertmouseButtonClick2", "iGUIActionLeftHanderButtonClick2" } },
		};

		/// <summary>The tiles the galleries' builders make (their prefab, which the builders name by the tiles' base type).</summary>
		static readonly Dictionary<string, string> galleryTiles = new Dictionary<string, string>
		{
			{ "VideoTracksBuilder", "VideoTrackElementView" }, { "AttachmentsBuilder", "AttachmentView" }, { "ProjectsBuilder", "ProjectElementView" },
		};

		/// <summary>Base classes whose every concrete subclass is a screen of the first scene.</summary>
		static readonly string[] screenBases = { "ui.common.Screen", "ui5.Screen5", "ui.screens.PanelChild" };

		/// <summary>
		/// The type the scene used where a script names a base type: the iGUI element a script works with holds the elements
		/// of its fields (a container), text controls were one-line fields, uGUI graphics images, scroll bars the project's,
		/// and the animation a script reads as Animatable (its field named so) a transparency animation.
		/// </summary>
		static readonly Dictionary<Type, Type> sceneTypes = new Dictionary<Type, Type>
		{
			{ typeof(iGUI.iGUIElement), typeof(iGUI.iGUIContainer) },
			{ typeof(ui.text.TextControl), typeof(ui.text.OnelineField) },
			{ typeof(UnityEngine.UI.Graphic), typeof(UnityEngine.UI.Image) },
			{ typeof(UnityEngine.UI.Scrollbar), typeof(MyScrollbar) },
			{ typeof(ui.common.Animatable), typeof(ui.common.TransparencyAnimation) },
		};

		/// <summary>How deep placeholders are made for the fields of placeholders (a serializable class is no level).</summary>
		const int wiringDepth = 8;

		/// <summary>The scene's objects, the project's scripts first made for the scene (depth 0) or for a field (depth 1..).</summary>
		static readonly List<KeyValuePair<Component, int>> work = new List<KeyValuePair<Component, int>>();
		static readonly HashSet<Component> known = new HashSet<Component>();

		/// <summary>The scripts the scene names (the layout's and firstScene's, the screens) and its camera (which others sit on).</summary>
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

			// the uGUI widgets' event system, which a scene with canvases holds (EventSystem.current)
			var events = NewObject("EventSystem", root.transform);
			events.AddComponent<UnityEngine.EventSystems.EventSystem>();
			events.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();

			var cursor = NewObject("CameraCursor", root.transform);
			foreach (string name in onCursor)
				sceneScripts.Add(AddScript(cursor, FindScript(ui, name), 0));
			var rig = NewObject("Player", cursor.transform);
			var mainCamera = NewObject("MainCamera", rig.transform);
			mainCamera.tag = "MainCamera"; // Camera.main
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

			// A script that reads another script of the scene from its own object sat on that script's object.
			foreach (Type type in types)
				if (!sceneScripts.Exists(c => c.GetType() == type))
				{
					Component host = sceneScripts.Find(c => ScriptCode.OwnComponents(type).Contains(c.GetType()));
					sceneScripts.Add(AddScript(host != null ? host.gameObject : NewObject(type.Name, root.transform), type, 0));
				}
			foreach (var screen in inScreens)
			{
				Component holder = sceneScripts.Find(c => c.GetType().Name == screen.Key);
				if (holder != null)
					foreach (string name in screen.Value)
					{
						// on the screen's object when it reads a script of the project there (a builder its gallery's scroll view)
						Type type = FindScript(ui, name);
						bool onHolder = ScriptCode.OwnComponents(type).Any(t => t.Assembly == ui && holder.GetComponent(t) != null);
						sceneScripts.Add(AddScript(onHolder ? holder.gameObject : NewObject(name, holder.transform), type, 0));
					}
			}
			for (int i = 0; i < work.Count; i++)
				Wire(work[i].Key, work[i].Key, work[i].Value);
			JoinMarkerPanels();
			JoinGui();

			HideScreens(work);
			root.SetActive(true);
			ReportSceneLoaded();
			return root;
		}

		/// <summary>The scene held its screens hidden, and the elements that scripts show as their Visible; each one shows itself when the state machine or its script does (Program.HiddenScreensAndLoadReport.cs).</summary>
		static partial void HideScreens(List<KeyValuePair<Component, int>> scripts);

		/// <summary>The console tells when a scene is loaded (Program.HiddenScreensAndLoadReport.cs).</summary>
		static partial void ReportSceneLoaded();

		static Type FindScript(Assembly ui, string name)
		{
			foreach (Type type in ui.GetTypes())
				if (type.Name == name && typeof(MonoBehaviour).IsAssignableFrom(type) && !type.IsAbstract)
					return type;
			return null;
		}

		/// <summary>The scene's own script of that type, as the editor linked it; of an abstract type, the one on the owner's object if any (a gallery's builder).</summary>
		static Component FindInScene(Type type, Component owner)
		{
			if (type.Assembly != typeof(Platform).Assembly)
				return null;
			return (type.IsAbstract ? sceneScripts.Find(c => type.IsInstanceOfType(c) && c != owner && c.gameObject == owner.gameObject) : null) ?? sceneScripts.Find(type.IsInstanceOfType);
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
			foreach (Type need in ScriptCode.OwnComponents(type))
				if (go.GetComponentInChildren(need, true) == null && !SceneType(need).IsAbstract)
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

		/// <summary>
		/// Gives each empty serialized field what the engine's serializer gave it: the scene's script of the field's type,
		/// else a plain object of that type (a child object carrying the component, a blank asset; for a prefab field an
		/// inactive template outside the scene), an empty string, array or list, or a new instance of a serializable class.
		/// New components are wired in turn, up to wiringDepth. A field that the script looks up on its own object gets what
		/// the lookup finds there; one that it fills otherwise when it is null (if (field == null) field = ...) stays null.
		/// </summary>
		static void Wire(object target, Component owner, int depth)
		{
			for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsInitOnly || field.IsNotSerialized || !(field.IsPublic || field.IsDefined(typeof(SerializeField), true)))
						continue;
					if (field.GetValue(target) != null || ScriptCode.UsesOf(type).Filled.Contains(field))
						continue;
					// what the script looks up on its own object, the editor linked
					MethodInfo lookup;
					Component found = null;
					if (target == owner && ScriptCode.UsesOf(type).Lookups.TryGetValue(field, out lookup))
					{
						Type wanted = lookup.GetGenericArguments()[0];
						found = lookup.Name == "GetComponent" ? owner.GetComponent(wanted) : owner.gameObject.GetComponentInChildren(wanted, true);
					}
					if (found != null && field.FieldType.IsInstanceOfType(found))
					{
						field.SetValue(target, found);
						continue;
					}
					Type used = field.FieldType;
					for (Type user = target.GetType(); user != null && user.Assembly == type.Assembly; user = user.BaseType)
						if (ScriptCode.UsesOf(user).Casts.TryGetValue(field, out used))
							break;
					string tile;
					if ((used ?? field.FieldType).IsAbstract && galleryTiles.TryGetValue(owner.GetType().Name, out tile))
						used = FindScript(owner.GetType().Assembly, tile);
					object value = Placeholder(used ?? field.FieldType, field, owner, depth);
					if (value != null)
						field.SetValue(target, value);
				}
		}

		static object Placeholder(Type type, FieldInfo field, Component owner, int depth)
		{
			string name = field.Name;
			try
			{
				if (type == typeof(string))
					return string.Empty;
				// an element's actions are those that sit on it
				if (type.IsArray && typeof(iGUI.iGUIAction).IsAssignableFrom(type.GetElementType()))
				{
					Component[] actions = owner.GetComponents(type.GetElementType());
					Array array = Array.CreateInstance(type.GetElementType(), actions.Length);
					Array.Copy(actions, array, actions.Length);
					return array;
				}
				if (type.IsArray)
				{
					// as many elements as the code reads at fixed indexes
					int length;
					ScriptCode.UsesOf(field.DeclaringType).Lengths.TryGetValue(field, out length);
					Array array = Array.CreateInstance(type.GetElementType(), length);
					for (int i = 0; i < length; i++)
						array.SetValue(Placeholder(type.GetElementType(), field, owner, depth), i);
					return array;
				}
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
					return Activator.CreateInstance(type);
				// A script of the scene itself is what the editor linked.
				if (typeof(Component).IsAssignableFrom(type))
				{
					Component linked = FindInScene(type, owner);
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
					// a blank prefab is a blank model, or the field's script, with the components that the owner reads from its copies
					Component script = type == typeof(GameObject) || type == typeof(Transform) ? null : AddScript(go, type, depth + 1);
					// a radio group that the code selects by an enum holds an item for each value that can be an id (-1: none)
					Type ids;
					if (script is ui.common.RadioGroup && ScriptCode.UsesOf(field.DeclaringType).ItemIds.TryGetValue(field, out ids))
						foreach (object value in Enum.GetValues(ids))
							if (Convert.ToInt32(value) >= 0)
								((ui.common.RadioGroupItem)AddScript(NewObject(value.ToString(), go.transform), typeof(ui.common.RadioGroupItem), depth + 1)).Id = Convert.ToInt32(value);
					if (prefab)
					{
						if (type == typeof(GameObject))
						{
							go.AddComponent<MeshFilter>();
							go.AddComponent<MeshRenderer>();
						}
						List<Type> reads;
						if (ScriptCode.PrefabReads(field.DeclaringType).TryGetValue(field, out reads))
							foreach (Type read in reads.Select(SceneType).Where(t => !t.IsAbstract && go.GetComponent(t) == null))
								AddScript(go, read, depth + 1);
					}
					// an object named as a camera is a camera (the dome's UnityCam, which its cameras are copied from)
					if (type == typeof(GameObject) && (name.EndsWith("Cam", StringComparison.OrdinalIgnoreCase) || name.EndsWith("Camera", StringComparison.OrdinalIgnoreCase)))
						go.AddComponent<Camera>();
					return type == typeof(GameObject) ? go : type == typeof(Transform) ? go.transform : (object)script;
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

		/// <summary>
		/// The issue tracker's panels that GUIMarkersAnimation moves: each panel script of GUIMarkers whose field's name ends
		/// with an ePanel value's name (markerChat: CHAT), with the script's container (the element on its object where the
		/// script finds it there at Awake), ordered as the enum; the scene held them hidden but the list.
		/// </summary>
		static void JoinMarkerPanels()
		{
			var markers = (GUIMarkers)sceneScripts.Find(c => c is GUIMarkers);
			if (markers == null)
				return;
			var panels = (List<GUIMarkersAnimation.AnimPanel>)typeof(GUIMarkersAnimation).GetField("panels", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(markers.GetComponent<GUIMarkersAnimation>());
			foreach (FieldInfo field in typeof(GUIMarkers).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				FieldInfo container = field.FieldType.GetField("container", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				foreach (GUIMarkersAnimation.ePanel type in Enum.GetValues(typeof(GUIMarkersAnimation.ePanel)))
					if (container != null && field.Name.EndsWith(type.ToString(), StringComparison.OrdinalIgnoreCase))
					{
						var script = (Component)field.GetValue(markers);
						var panel = new GUIMarkersAnimation.AnimPanel { type = type, container = (iGUI.iGUIElement)container.GetValue(script) ?? script.GetComponent<iGUI.iGUIElement>(), order = (int)type };
						panels.Add(panel);
						// hidden until shown, but the list, which GUIMarkers.Start makes the one shown at first
						panel.container.enabled = type == GUIMarkersAnimation.ePanel.LIST;
					}
			}
		}

		/// <summary>
		/// The GUI asset draws (and gives typed text to) the elements that hang under the iGUIRoot through containers. An
		/// object that holds elements of the scene and is no element itself groups them: it gets a plain container that
		/// takes no mouse.
		/// Blank art has no layout: the elements take no room on the screen until the code sizes them (so nothing lies
		/// under the mouse over the 3D view and no click lands on an element by chance).
		/// </summary>
		static void JoinGui()
		{
			foreach (var item in work)
				if (item.Key is iGUI.iGUIElement && !(item.Key is iGUI.iGUIRoot))
					((iGUI.iGUIElement)item.Key).positionAndSize = new Rect(0, 0, 0, 0);
			foreach (var item in work.ToArray())
				if (item.Key is iGUI.iGUIElement)
					for (Transform parent = item.Key.transform.parent; parent != null && parent.GetComponent<iGUI.iGUIElement>() == null; parent = parent.parent)
					{
						var group = parent.gameObject.AddComponent<iGUI.iGUIContainer>();
						group.ignoreMouseOver = true;
						group.positionAndSize = new Rect(0, 0, 0, 0);
					}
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
				args[i] = p == typeof(int) ? 1 : p.IsValueType ? Activator.CreateInstance(p) : null;
			}
			return best.Invoke(args);
		}
	}
}
