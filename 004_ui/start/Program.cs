using System;
using System.Collections.Generic;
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
			"HotkeysController", "RetinaSupport", "FocusManager", "LayoutManager", "CursorManager", "ToolTip", "TooltipManager",
			"MessageBoxWindow", "MessageBox", "ProgressScreenController", "LicensesHelper", "StatisticsManager", "Updater", "UpdaterMessageBox",
			"ActivityHost", "FeaturesHlp", "NavigationManager", "AdvancedCamera", "CameraOptimizer", "ObjectHighlighter", "Backlighter", "SplashSkyboxController",
			"LayersTable", "RoomsManager", "RoomsProvider", "Markers2", "MarkersStash", "MarkerFilers", "MarkerScreenshot", "GUIMarkers",
			"GUIMarkersList", "GUIMarkerChat", "GUICreateIssueMarkup", "GUIFlash", "AttachmentsStorage", "DocumentsTagsManager", "DocumentRevisions",
			"TilesTextureCache", "SceneSheet", "SheetsImport", "SheetExporter", "ZoomSheetsHandler", "Ruler", "SectionCut", "SectionCube",
			"ScreenshotMaker", "ScreenBaker", "PhotoTaker", "WebCameraPhotoTaker", "VideoTrackExporter", "TrackingPresenter", "AudioPlayer",
			"NotificationBuilder", "NotificationViewer", "LocationService", "FullTeamController", "ProjectSaveAsMessage", "SettingsLayout",
			"SuperTopToolbar", "ToggleIssueModes", "ClashToolbar", "IssueTrackerScreen", "InputmodeSelector", "AttachPictureWindow",
			"ClicksBlockerPanel5", "MarkupEditText", "MarkupManager", "BottomPanel", "RightPanel", "LeftPanel", "CollaborationListOfUsers", "NumberOfUsersInCameraShareRoom",
			"CameraCursorController", "MinimapController", "LayersWindow", "LayerItemsWindow", "RoomsWindow", "RoomsInScene", "RoomsInScene5",
			"ViewPointsPanel", "VRManager", "VRGUI", "ViveControllersInput", "ViewerIglooControllerBridge", "ArrowsSlaveVRCanves",
			"CameraShareSlaveVRCanvas", "LoginScreen", "ProfileScreen", "ProjectsScreen", "SceneScreen", "SelectNavigationModeScreen",
			"NavigationTutorialScreen", "SheetFullViewScreen", "DocumentsGallery", "AttachmentsScreen", "AttachmentFullViewScreen",
			"VideoTracksScreen", "VideoTrackFullViewScreen", "NewProjectScreen", "ScenesAndScheluderProjectScreen", "UserRightLevelScreen",
			"ManageRightLevelScreen", "ProjectOptimizationTab", "Platform",
		};

		/// <summary>Base classes whose every concrete subclass is a screen of the first scene.</summary>
		static readonly string[] screenBases = { "ui.common.Screen", "ui5.Screen5", "ui.screens.PanelChild" };

		/// <summary>How deep placeholders are made for the fields of placeholders.</summary>
		const int wiringDepth = 3;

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

			var camera = new GameObject("Player");
			camera.transform.SetParent(root.transform);
			// The 3D camera carried its image effects (EffectsService), which the scene builder reads when a scene opens.
			var mainCamera = new GameObject("MainCamera", typeof(Camera));
			mainCamera.transform.SetParent(camera.transform);
			Type effects = FindScript(ui, "EffectsService");
			if (effects != null)
				mainCamera.AddComponent(effects);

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

			var work = new List<KeyValuePair<Component, int>>();
			foreach (Type type in types)
			{
				GameObject go = type.Name == "AdvancedCamera" ? camera : new GameObject(type.Name);
				go.transform.SetParent(root.transform);
				Component script = go.AddComponent(type);
				if (script != null)
					work.Add(new KeyValuePair<Component, int>(script, 0));
			}
			for (int i = 0; i < work.Count; i++)
				Wire(work[i].Key, work[i].Key, work[i].Value, work);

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

		/// <summary>
		/// Gives each empty serialized field what the engine's serializer gave it: the scene's script of the field's type,
		/// else a plain object of that type (a child object carrying the component, a blank asset), an empty string, array
		/// or list, or a new instance of a serializable class. New components are wired in turn, up to wiringDepth.
		/// </summary>
		static void Wire(object target, Component owner, int depth, List<KeyValuePair<Component, int>> work)
		{
			for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsInitOnly || field.IsNotSerialized || !(field.IsPublic || field.IsDefined(typeof(SerializeField), true)))
						continue;
					if (field.GetValue(target) != null)
						continue;
					object value = Placeholder(field.FieldType, field.Name, owner, depth, work);
					if (value != null)
						field.SetValue(target, value);
				}
		}

		static object Placeholder(Type type, string name, Component owner, int depth, List<KeyValuePair<Component, int>> work)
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
					foreach (var item in work)
						if (item.Value == 0 && type.IsInstanceOfType(item.Key))
							return item.Key;
				if (depth >= wiringDepth || type.IsAbstract || type.IsInterface || type.ContainsGenericParameters)
					return null;
				if (type == typeof(GameObject))
				{
					var go = new GameObject(name);
					go.transform.SetParent(owner.transform);
					return go;
				}
				if (type == typeof(Transform))
				{
					var go = new GameObject(name);
					go.transform.SetParent(owner.transform);
					return go.transform;
				}
				if (typeof(Component).IsAssignableFrom(type))
				{
					var go = new GameObject(name);
					go.transform.SetParent(owner.transform);
					Component c = go.AddComponent(type);
					if (c != null)
						work.Add(new KeyValuePair<Component, int>(c, depth + 1));
					return c;
				}
				if (typeof(UnityEngine.Object).IsAssignableFrom(type))
					return Blank(type);
				if (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type)
					&& type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
				{
					object value = Activator.CreateInstance(type, true);
					Wire(value, owner, depth + 1, work);
					return value;
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning("first scene: no placeholder for " + owner.GetType().Name + "." + name + " (" + type.Name + "): " + e.Message);
			}
			return null;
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
