/*
 * Keeps the scene's list of issue markers in step with the marker api. It builds a
 * MarkerComponent, with an optional 3D marker or clash object, for each loaded or incoming marker.
 * It applies the api's add, change, delete and comment notifications to that list and raises its
 * own events for the UI. User actions such as creating an issue from the viewer, a sheet or a CAD
 * marker, or editing status, people, tags, deadline or read state are written to the marker data
 * and usually sent at once through api.Change. A sheet cache, fed by project document events and
 * by this class's own add and delete events, maps markers to sheets. OpenProject fills the list;
 * closing the project flushes the cache, closes the api and clears the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using aux;
using UnityEngine;
using AccountController = services.AccountController;
using CameraTransform = vim.Marker.CameraTransform;
using Comment = vim.Marker.Comment;
using Document = ralveto.Project.Document;
using DocumentChange = ralveto.Project.DocumentChange;
using FeaturesController = application.logic.FeaturesController;
using Field = vim.Marker.Field;
using IDocument = ralveto.Project.IDocument;
using Markup = vim.Marker.Markup;
using Project = ralveto.Project;
using SceneScreen = ui.screens.SceneScreen;
using ScreensEnum = application.logic.ScreensEnum;
using Selection = vim.Marker.Selection;
using Sheet = ralveto.Project.Sheet;
using Snapshot = vim.Marker.Snapshot;
using SSheet = vim.SSheet;
using SViewPort = vim.SViewPort;
using StatActionType = vim.StatActionType;
using TeamUser = ralveto.Project.TeamUser;
using UserInfo = vim.UserInfo;

public class Markers2 : MonoBehaviour
{
	/// <summary>
	/// Single shared instance, reached through the generic Singleton helper; every other class goes
	/// through this instead of holding a reference.
	/// </summary>
	public static Markers2 Instance { get { return aux.Singleton<Markers2>.Instance; } }
	/// <summary>
	/// Marker and clash prefabs are loaded from Resources the first time they are needed and then
	/// kept in these statics, so later instantiations reuse the loaded asset.
	/// </summary>
	private static UnityEngine.Object markerPrefab = null;

	private static UnityEngine.Object clashPrefab = null;

	/// <summary>
	/// Highlight colour for the selections of an ordinary issue; clash issues use the two clash
	/// colours below, alternating by selection index.
	/// </summary>
	public static Color selectionColor = Color.blue;

	public static Color clashOneColor = Color.red;

	public static Color clashSecondColor = Color.green;

	/// <summary>
	/// The live list of marker components for the open project. Lookups by marker GUID scan it
	/// linearly. Entries are added in OpenProject, API_HandleMarkersAdded and
	/// UserFinishedMarkerCreation. They are removed in DeleteMarkersLocaly, and the whole list is
	/// cleared when a project closes.
	/// </summary>
	public List<MarkerComponent> markers = new List<MarkerComponent>();

	/// <summary>
	/// Replaced as a whole by RefreshTags through the api's out parameter; GetTags hands out this
	/// same list instance.
	/// </summary>
	List<string> tags = new List<string>();

	/// <summary>
	/// Maps markers to the sheets they were placed on; it is rebuilt on OpenProject and updated by
	/// the document and marker add/delete handlers.
	/// </summary>
	private IssueSheetCache issueSheetCache = new IssueSheetCache();

	public event Action<Project> OnLoadedProjectChanged;

	public event Action<MarkerComponent> OnToMarkerFromGallery;

	public event Action<MarkerComponent> OnMarkerCreatedByUser;

	public event Action<MarkerComponent> OnMarkerClickedInScene;

	public event Action<MarkerComponent> OnMarkerClickedInGUI;

	public event Action<MarkerComponent> OnMarkerDoubleClickedInGUI;

	public event Action<List<MarkerComponent>> OnMarkersDeleted;

	public event Action<MarkerComponent, List<Comment>> OnMarkerCommentsAdded;

	public event Action<List<MarkerComponent>> OnMarkersAdded;

	public event Action<MarkerComponent, Field> OnMarkerChanged;

	public event Action OnPermissionsChanged;

	public event Action OnTagsChanged;

	public event Action<MarkerComponent> OnCommentsReaded;

	public event Action<MarkerComponent> OnMarkerReaded;

	public event Action OnReturnerdFromOffline;

	public event Action OnMarkersLoaded;

	private AttachmentsStorage storage;

	/// <summary>
	/// Result of opening the project in the marker api. It starts as the locked-feature result, so
	/// IsMarkersEnabled is false and ShowMarkersLockedMessage reports a lock until OpenProject
	/// stores a real result.
	/// </summary>
	private amazon.lib.ResultInfo openMarkersResult = new amazon.lib.ResultInfo(amazon.lib.Result.LOCKED_FEATURE_IS_LOCKED, null, null);

	/// <summary>
	/// Number of markers that counted as notifications at the last RefreshNotifications; it is
	/// compared with the new count to decide on the event and the sound.
	/// </summary>
	public int lastNotificationsCount { get; private set; }

	/// <summary>
	/// Count of running sync operations; taskStarted fires when it goes from 0 to 1 and
	/// taskFinished when it drops to 0 or below.
	/// </summary>
	private int tasks;

	/// <summary>
	/// Replaced in Awake by the index of the layer named "markers"; created marker and clash
	/// objects are put on this layer.
	/// </summary>
	private int layerMarkers = 10;

	/// <summary>
	/// Last pause state seen by OnApplicationPause, so that the cache flush only happens when the
	/// state actually changes.
	/// </summary>
	private bool paused;

	/// <summary>
	/// Starts with an empty delegate so it can be invoked without a null check, as
	/// RefreshMarkersVisibility does.
	/// </summary>
	public event Action<List<MarkerComponent>> refreshMarkersVisibility = delegate
	{
	};

	/// <summary>
	/// Also starts with an empty delegate; RefreshNotifications invokes it directly with the new
	/// notification count.
	/// </summary>
	public event Action<int> OnNotifiactionsChanged = delegate
	{
	};

	public event Action taskStarted;

	public event Action taskFinished;

	/// <summary>
	/// Subscribes to the marker api, project loading, project document changes, settings and the
	/// issue tracker screen. The project document events keep the sheet cache current. The api
	/// events drive the marker list.
	/// </summary>
	private void Awake()
	{
		storage = Singleton<AttachmentsStorage>.Instance;
		vim.Marker.api.OnMarkersAdded += API_HandleMarkersAdded;
		vim.Marker.api.OnMarkerChanged += API_HandleMarkerChanged;
		vim.Marker.api.OnMarkerDeleted += API_HandleMarkerDeleted;
		vim.Marker.api.OnMarkerAddedComments += API_HandleAddedComments;
		vim.Marker.api.OnTagsChanged += API_HandleTagsChanged;
		vim.Marker.api.OnMarkersChanged += API_OnMarkersChanged;
		vim.Marker.api.OnPermissionsChanged += FirePermissionsChanged;
		LoadedProject.OnProjectWillUnloaded += OnBeforeProjectClosed;
		LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
		Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += HandleAddedSheets;
		Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
		Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;
		// Turning issue bubbles in 3D on or off, or showing or hiding the issue tracker, re-runs
		// the visibility refresh for every marker.
		Singleton<SettingsService>.Instance.CurrentSettings.OnShowIssueBubblesIn3DChanged += delegate
		{
			RefreshMarkersVisibility();
		};
		Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += delegate
		{
			RefreshMarkersVisibility();
		};
		// When the viewer master activates markers, the issue tracker opens on the selected issue
		// or on its empty view; the peer id passed in is not used.
		DorviLin.ViewerMaster.OnActivateMarkers += cadPeerId => Singleton<IssueTrackerScreen>.Instance.OpenOnSelectedIssueOrEmptyView();
		// These private handlers keep the sheet cache in step with the same add and delete events
		// that outside listeners receive.
		OnMarkersAdded += OnMarkersAddedInternal;
		OnMarkersDeleted += OnMarkersDeletedInternal;
		// NameToLayer looks the layer up by name at runtime, so the value depends on the project's
		// layer settings rather than on the default above.
		layerMarkers = LayerMask.NameToLayer("markers");
	}

	private void OnMarkersDeletedInternal(List<MarkerComponent> components)
	{
		// Removes the deleted components from the sheet cache in one call with the whole list.
		issueSheetCache.RemoveMarkersFromSheetsCache(components);
	}

	private void OnMarkersAddedInternal(List<MarkerComponent> markerComps)
	{
		foreach (MarkerComponent item in markerComps)
		{
			// Each new component is added to the sheet cache on its own.
			issueSheetCache.IncludeNewMarkerIntoSheetsCache(item);
		}
	}

	private void HandleChangedDocuments(List<DocumentChange> docChanges)
	{
		// Keeps only changes whose fields value has the bit 2u set and whose document is a Sheet.
		// The cast with as turns other document types into null, which the where clause drops.
		List<Sheet> list = (from d in docChanges.FindAll((DocumentChange c) => ((uint)c.fields & 2u) != 0).ConvertAll((DocumentChange c) => c.doc as Sheet)
			where d != null
			select d).ToList();
		// The cache is only touched when at least one sheet qualifies, so changes to other
		// documents cost nothing here.
		if (list.Any())
		{
			Debug.LogWarning("sheets body changed " + list.Count);
			issueSheetCache.HandleDocumentsChanged(list);
		}
	}

	/// <summary>
	/// Treats a new viewport on a sheet like a change to that sheet's body, so the cache recomputes
	/// that single sheet.
	/// </summary>
	public void HandleNewPortAddedToTheSheet(Sheet sheet)
	{
		issueSheetCache.HandleDocumentsChanged(new List<Sheet> { sheet });
	}

	private void HandleAddedSheets(List<IDocument> docs)
	{
		// Same Sheet filter as for removals: non-sheet documents become null through as and are
		// dropped before the cache is updated.
		List<Sheet> list = (from d in docs.ConvertAll((IDocument d) => d as Sheet)
			where d != null
			select d).ToList();
		if (list.Any())
		{
			Debug.LogWarning("sheets added " + list.Count);
			issueSheetCache.AddDocuments(list);
		}
	}

	private void HandleRemovedSheets(List<IDocument> docs)
	{
		List<Sheet> list = (from d in docs.ConvertAll((IDocument d) => d as Sheet)
			where d != null
			select d).ToList();
		if (list.Any())
		{
			Debug.LogWarning("sheets removed " + list.Count);
			issueSheetCache.RemoveDocuments(list);
		}
	}

	/// <summary>
	/// Forwards the loaded-project change to this class's own listeners without doing anything
	/// else.
	/// </summary>
	private void HandleLoadedProjectChanged(Project obj)
	{
		if (this.OnLoadedProjectChanged != null)
		{
			this.OnLoadedProjectChanged(obj);
		}
	}

	/// <summary>
	/// The order matters here. The project is opened in the marker api first, and the result
	/// decides IsMarkersEnabled. The local list and sheet cache are emptied. Components are built
	/// for every marker the api already holds. Only then are tags, the server sync and
	/// notifications refreshed, and OnMarkersLoaded fires last.
	/// </summary>
	public void OpenProject(Project project)
	{
		// Asks LoadedProject whether change operations are disabled and passes the answer to the
		// open call.
		bool debugDisableChanges = LoadedProject.AllChangeOperationsDisabled();
		openMarkersResult = Singleton<RevisionControl>.Instance.MarkesrApi_OpenProject(project.GetProjectReference(), project, true, true, debugDisableChanges);
		// Resetting to 0 means the first RefreshNotifications below raises the change event and
		// plays the sound whenever any marker is unread.
		lastNotificationsCount = 0;
		if (markers.Any())
		{
			markers.Clear();
		}
		issueSheetCache.Clear();
		List<vim.Marker> datas;
		// Fills datas with the markers the api already has loaded; each one gets a component and
		// its attachments refreshed.
		vim.Marker.api.GetAllLoaded(out datas);
		foreach (vim.Marker item in datas)
		{
			markers.Add(CreateMarkerByData(item));
			storage.RefreshAttaches(item);
		}
		RefreshTags();
		// Starts a background sync; IncreaseTasks fires taskStarted, and the callback decrements
		// the counter when the sync completes or fails.
		SyncList();
		RefreshNotifications();
		if (this.OnMarkersLoaded != null)
		{
			this.OnMarkersLoaded();
		}
	}

	/// <summary>
	/// Same as GetSheetMarkers, but drops markers whose status is Closed.
	/// </summary>
	public List<SheetMarkers.MarkerCreateData> GetNonClosedSheetMarkers(Sheet sheetDoc)
	{
		return (from m in issueSheetCache.GetSheetMarkers(sheetDoc, markers)
			where m.marker.data.Status != vim.Marker.StatusEnum.Closed
			select m).ToList();
	}

	public List<SheetMarkers.MarkerCreateData> GetSheetMarkers(Sheet sheetDoc)
	{
		return issueSheetCache.GetSheetMarkers(sheetDoc, markers);
	}

	public List<IssueSheetCache.Sheet> GetMarkerSheets(MarkerComponent marker)
	{
		return issueSheetCache.GetMarkerSheets(marker);
	}

	public List<string> GetTags()
	{
		return tags;
	}

	private void RefreshTags()
	{
		// The api replaces the list object, so anyone holding the old list from GetTags keeps the
		// stale one.
		vim.Marker.api.GetTags(out tags);
		if (this.OnTagsChanged != null)
		{
			this.OnTagsChanged();
		}
	}

	private void API_HandleTagsChanged()
	{
		RefreshTags();
	}

	public void AddTag(string tag)
	{
		// Sends the tag to the api as a one-element list, then reloads the tag list and raises
		// OnTagsChanged.
		vim.Marker.api.AddTags(new List<string> { tag });
		RefreshTags();
	}

	/// <summary>
	/// Maps watcher emails to team users. Emails that FindUser does not resolve are left out, so
	/// the result can be shorter than Watchers. A null watcher list gives an empty result.
	/// </summary>
	public List<TeamUser> GetWatchers(vim.Marker marker)
	{
		List<string> watchers = marker.Watchers;
		if (watchers == null)
		{
			return new List<TeamUser>();
		}
		List<TeamUser> list = new List<TeamUser>();
		foreach (string item in watchers)
		{
			TeamUser teamUser = Singleton<AccountController>.Instance.FindUser(item);
			if (teamUser != null)
			{
				list.Add(teamUser);
			}
		}
		return list;
	}

	public bool CanDeleteMarker(vim.Marker marker)
	{
		return true;
	}

	public bool UserIsAssignee(vim.Marker marker)
	{
		// Plain string equality with the current account email, so the comparison is
		// case-sensitive.
		return marker.Assigned == Singleton<AccountController>.Instance.UserEmail;
	}

	public bool UserIsWatcher(vim.Marker marker)
	{
		List<string> watchers = marker.Watchers;
		if (watchers == null)
		{
			return false;
		}
		string userMail = Singleton<AccountController>.Instance.UserEmail;
		// The email is read once into a local, and the lambda compares each watcher to it with
		// exact string equality.
		return watchers.Exists((string w) => w == userMail);
	}

	public string UserEmail => Singleton<AccountController>.Instance.UserEmail;

	public TeamUser FindUser(string email)
	{
		return Singleton<AccountController>.Instance.FindUser(email);
	}

	/// <summary>
	/// Returns the user's full name if the email is known. Otherwise it returns the email itself,
	/// or an empty string for a null email, so callers always get a non-null string.
	/// </summary>
	public string GetUserName(string email)
	{
		TeamUser teamUser = FindUser(email);
		if (teamUser != null)
		{
			return teamUser.FullName;
		}
		return (email != null) ? email : string.Empty;
	}

	/// <summary>
	/// The screen and scene state are captured before the scene is loaded. The camera only jumps to
	/// the marker when the scene was not loaded yet or another screen was active, so an issue
	/// opened from an already shown scene keeps the current view.
	/// </summary>
	public void OpenIn3D(MarkerComponent marker)
	{
		bool wasSceneScreen = Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN;
		bool sceneWasLoaded = SceneBuilder2.Instance != null;
		SceneScreen.LoadTheSceneIfNotLoaded(delegate(bool isLoaded)
		{
			if (isLoaded)
			{
				Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode3D);
				Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
				if (!wasSceneScreen || !sceneWasLoaded)
				{
					SetViewFromMarker(marker);
				}
			}
			else
			{
				// If the scene cannot be loaded, the issue tracker falls back to its selected
				// issue or empty view.
				Singleton<IssueTrackerScreen>.Instance.OpenOnSelectedIssueOrEmptyView();
			}
		});
	}

	/// <summary>
	/// Tries the 2D sheet view first and uses the 3D markup view only when OpenMarkupIn2D returns
	/// false.
	/// </summary>
	public void OpenIssueMarkup(MarkerComponent marker)
	{
		if (!OpenMarkupIn2D(marker))
		{
			OpenMarkupIn3D(marker);
		}
	}

	private bool OpenMarkupIn2D(MarkerComponent marker)
	{
		if (marker == null)
		{
			return false;
		}
		// Only markers created on a sheet and found on exactly one cached sheet open in 2D; none,
		// or two or more sheets, make the caller fall back to 3D.
		if (IssueSheetCache.MarkerCreatedOnSheet(marker.data))
		{
			List<IssueSheetCache.Sheet> markerSheets = issueSheetCache.GetMarkerSheets(marker);
			if (markerSheets.Count == 1)
			{
				Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
				IssueSheetCache.Sheet sheet = markerSheets[0];
				Singleton<SheetFullViewScreen>.Instance.OpenFullViewAndSetSheet(sheet.UUID, marker.data, sheet.pos);
				return true;
			}
		}
		return false;
	}

	public void OpenMarkupIn3D(MarkerComponent marker)
	{
		Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
		Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
	}

	/// <summary>
	/// With one sheet it opens that sheet directly. With none it returns. With several it shows a
	/// picker listing the sheets that still exist among the project sheets.
	/// </summary>
	public void OpenMarkerSheet(MarkerComponent markerComp)
	{
		SheetFullViewScreen sheetFullViewScreen = Singleton<SheetFullViewScreen>.Instance;
		vim.Marker marker = markerComp.data;
		List<IssueSheetCache.Sheet> sheets = issueSheetCache.GetMarkerSheets(markerComp);
		if (sheets.Count == 1)
		{
			IssueSheetCache.Sheet sheet = sheets[0];
			Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode2D);
			sheetFullViewScreen.OpenFullViewAndSetSheet(sheet.UUID, marker, sheet.pos);
		}
		else
		{
			if (sheets.Count <= 1)
			{
				return;
			}
			IssueTrackerScreen issueTrackerScreen = Singleton<IssueTrackerScreen>.Instance;
			List<Sheet> allSheets = SheetsHelper.GetSheets();
			List<Sheet> sheetDocs = new List<Sheet>();
			// Each cached sheet is matched by UUID against the current project sheets; a UUID with
			// no live document is skipped, so the picker can list fewer entries than sheets.
			for (int i = 0; i < sheets.Count; i++)
			{
				Sheet sheetDoc = allSheets.Find((Sheet sh) => sh.UUID == sheets[i].UUID);
				if (sheetDoc != null)
				{
					sheetDocs.Add(sheetDoc);
				}
			}
			// The picker preselects the sheet already shown in full view if it is one of the
			// marker's sheets, and the first entry otherwise.
			int selectedIndex = 0;
			if (sheetFullViewScreen.Visible && sheetFullViewScreen.sheetDocument != null)
			{
				int currentIndex = sheetDocs.FindIndex((Sheet s) => s.UUID == sheetFullViewScreen.sheetDocument.UUID);
				if (currentIndex >= 0)
				{
					selectedIndex = currentIndex;
				}
			}
			// Wraps each sheet so the panel can show it through IGotName. The callback unwraps the
			// choice, finds the cached entry with the same UUID and opens it at the stored marker
			// position.
			List<IGotName> items = sheetDocs.ConvertAll<IGotName>((Sheet s) => new SheetFilterWarapper(s));
			Action<IGotName> onChanged = delegate(IGotName n)
			{
				SheetFilterWarapper selected = n as SheetFilterWarapper;
				if (selected != null)
				{
					IssueSheetCache.Sheet selectedSheet = sheets.Find((IssueSheetCache.Sheet sh) => sh.UUID == selected.sheet.UUID);
					if (selectedSheet != null)
					{
						Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode2D);
						sheetFullViewScreen.OpenFullViewAndSetSheet(selectedSheet.UUID, marker, selectedSheet.pos);
					}
				}
			};
			issueTrackerScreen.selectDocumentPanel.Refresh(items, items[selectedIndex], onChanged);
			issueTrackerScreen.selectDocumentPanel.Visible = true;
		}
	}

	public string GetCommentDateString(DateTime date)
	{
		// Converts to local time and shows only the short time; the day part is shown separately
		// with GetDateString.
		return date.ToLocalTime().ToShortTimeString();
	}

	/// <summary>
	/// Compares calendar days in local time, not elapsed hours. A comment from 23:50 yesterday read
	/// at 00:10 gives days = 1, which shows as "Yesterday". Values of 2 or more, and negative ones
	/// for future dates, fall through to the month name, day and year in the localization culture.
	/// </summary>
	public string GetDateString(DateTime date)
	{
		Daltalia.Localization.LocalizationImpl localizationImpl = Singleton<Daltalia.Localization.LocalizationImpl>.Instance;
		date = date.ToLocalTime();
		DateTime day = date.Date;
		DateTime today = DateTime.Now.Date;
		int days = (today - day).Days;
		if (days == 0)
		{
			return localizationImpl.Localize("Today");
		}
		if (days == 1)
		{
			return localizationImpl.Localize("Yesterday");
		}
		CultureInfo currentCulture = localizationImpl.currentCulture;
		string monthName = date.ToString("MMMM", currentCulture);
		return $"{monthName} {date.Day}, {date.Year}";
	}

	/// <summary>
	/// Instantiates a new clash object from the cached prefab each time; the caller positions it
	/// and owns the result.
	/// </summary>
	public ClashGameObject CreateClashGO()
	{
		if (clashPrefab == null)
		{
			clashPrefab = Resources.Load("marker/ClashInst");
		}
		GameObject obj = UnityEngine.Object.Instantiate(clashPrefab) as GameObject;
		return obj.GetComponent<ClashGameObject>();
	}

	/// <summary>
	/// A scene object is made only when the component reports an issue position. Clash markers get
	/// a clash object. Other markers get a marker object unless they were created on a sheet or
	/// have no camera. In all cases the status colour is applied before returning.
	/// </summary>
	private MarkerComponent CreateMarkerByData(vim.Marker markerData)
	{
		MarkerComponent markerComponent = new MarkerComponent(markerData);
		if (markerComponent.issuePosIsSet)
		{
			IssueGOBase issueGOBase = null;
			if (markerData.IsExistClash())
			{
				ClashGameObject clashGameObject = CreateClashGO();
				clashGameObject.transform.position = markerComponent.issuePos;
				clashGameObject.name = "Clash " + markerData.Id;
				issueGOBase = clashGameObject;
			}
			else
			{
				// Sheet-created markers and markers without a stored camera stay list-only
				// entries, with no bubble in the scene.
				bool noMarkerObject = IssueSheetCache.MarkerCreatedOnSheet(markerData) || markerData.Camera == null;
				if (!noMarkerObject)
				{
					if (markerPrefab == null)
					{
						markerPrefab = Resources.Load("marker/MarkerInst");
					}
					GameObject gameObject = UnityEngine.Object.Instantiate(markerPrefab) as GameObject;
					gameObject.transform.position = markerComponent.issuePos;
					MarkerGameObject marker = gameObject.AddComponent<MarkerGameObject>();
					marker.name = "Marker" + markerData.Id;
					issueGOBase = marker;
				}
			}
			if (issueGOBase != null)
			{
				// The object is moved to the markers layer and linked both ways: the object holds
				// the component in mcomp, and the component holds the object.
				issueGOBase.gameObject.layer = layerMarkers;
				issueGOBase.mcomp = markerComponent;
				markerComponent.SetGameObject(issueGOBase);
			}
		}
		markerComponent.SetStatusColor(markerData.Status);
		return markerComponent;
	}

	/// <summary>
	/// Builds a perspective camera record from the current 3D camera, or from CameraOptimizer's
	/// camera when Camera3d is null. It returns null when no scene or camera exists.
	/// </summary>
	public CameraTransform GetCameraTransformForIssue()
	{
		if (SceneBuilder2.Instance == null)
		{
			return null;
		}
		Camera camera = ((!(aux.UnityHelpers.Camera3d != null)) ? Singleton<CameraOptimizer>.Instance.GetCamera() : aux.UnityHelpers.Camera3d);
		if (camera == null)
		{
			return null;
		}
		float distance = 0f;
		// The stored distance is one third of the first raycast hit. A hit at 30 units stores 10.
		// If no ray hits, the distance is 0.
		if (GetViewDistacne(out distance))
		{
			distance /= 3f;
		}
		else
		{
			distance = 0f;
		}
		Transform transform = camera.transform;
		return new CameraTransform(CameraTransform.CameraType.Perspective, aux.TypeHelper.ToMrkrV3(transform.position), aux.TypeHelper.ToMrkrV3(transform.forward), aux.TypeHelper.ToMrkrV3(transform.up), camera.fieldOfView, distance);
	}

	/// <summary>
	/// Entry point for markers coming from outside the viewer: no sheet data, no scene camera and
	/// no selections are passed, so the external smarker's own camera, sheet and selections are
	/// used.
	/// </summary>
	public MarkerComponent UserFinishedExternalMarkerCreation(string title, Texture2D issueScreenshot, vim.SMarker smarker, Texture2D textureBackground, List<Markup> markups = null)
	{
		return UserFinishedMarkerCreation(title, issueScreenshot, smarker, textureBackground, null, markups);
	}

	private bool logging
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Builds a new issue from one of three sources, in priority order: sheet data, an external CAD
	/// marker, or the current scene. The camera and the sheet record are each chosen by that same
	/// priority. The marker is then built, recorded in statistics, sent to the api with an optional
	/// markup comment, added to the list, and the view moves to it. issueScreenshot must not be
	/// null and is destroyed here. textureBackground stays owned by the caller.
	/// </summary>
	public MarkerComponent UserFinishedMarkerCreation(string title, Texture2D issueScreenshot, vim.SMarker smarker = null, Texture2D textureBackground = null, SheetMarkerData sheetData = null, List<Markup> markups = null, CameraTransform sceneCameraTransform = null, List<Selection> selections = null)
	{
		// Without any camera nothing is created and null is returned, even for sheet or external
		// markers.
		Camera camera = ((!(aux.UnityHelpers.Camera3d != null)) ? Singleton<CameraOptimizer>.Instance.GetCamera() : aux.UnityHelpers.Camera3d);
		if (camera == null)
		{
			return null;
		}
		if (logging)
		{
			Debug.LogWarningFormat("external data: {0} sheetData: {1}  markups: {2} ", smarker != null, sheetData != null, markups != null && markups.Count > 0);
		}
		CameraTransform cameraTransform = null;
		bool createdOnSheet = sheetData != null;
		if (createdOnSheet)
		{
			if (sheetData.mapsOn3D)
			{
				DebugLog("Issue createdOnTheSheet and mapsOn3D");
				Vector3 direction = Vector3.right;
				Vector3 up = Vector3.up;
				Vector3 forward = sheetData.forward3d.normalized;
				// The derived camera is used only when the sheet's forward direction is far enough
				// from vertical, with an absolute dot product below 0.7. For steeper directions
				// the camera keeps direction Vector3.right and up Vector3.up.
				if (Mathf.Abs(Vector3.Dot(forward, Vector3.up)) < 0.7f)
				{
					// For forward (0,0,1): right = Cross(forward, up) = (-1,0,0), and up =
					// Cross(right, forward) = (0,1,0). The flip below keeps up pointing upward in
					// case the cross products give a negative y.
					Vector3 right = Vector3.Cross(forward, Vector3.up);
					up = Vector3.Cross(right, forward);
					if (up.y < 0f)
					{
						up *= -1f;
					}
					up.Normalize();
					direction = forward;
				}
				cameraTransform = new CameraTransform(aux.TypeHelper.ToMrkrV3(sheetData.position3d), aux.TypeHelper.ToMrkrV3(direction), aux.TypeHelper.ToMrkrV3(up), camera.fieldOfView);
			}
			else
			{
				DebugLog("Issue doesn't have any 3d position");
			}
		}
		else if (smarker != null)
		{
			if (smarker.camera != null)
			{
				DebugLog("Issue has external CAD camera 3d position");
				cameraTransform = new CameraTransform(smarker.version, smarker.camera);
			}
			else
			{
				DebugLog("Issue external marker doesn't have camera");
			}
		}
		else if (SceneBuilder2.Instance != null)
		{
			// The scene path expects the caller's camera; if none is passed it logs an error and
			// captures the current one instead.
			if (sceneCameraTransform == null)
			{
				Debug.LogError("CameraTransform should be provided");
				sceneCameraTransform = GetCameraTransformForIssue();
			}
			if (sceneCameraTransform != null)
			{
				DebugLog("Issue camera 3d position from current viewer scene");
				cameraTransform = sceneCameraTransform;
			}
			else
			{
				Debug.LogError("CameraTransform should be provided");
			}
		}
		else
		{
			DebugLog("Issue doesn't have any 3d position");
		}
		Snapshot snapshot = null;
		// The full background is kept as PNG. A 231 by 174 crop is encoded as JPG, and the
		// temporary preview texture is destroyed right after encoding.
		if (textureBackground != null)
		{
			byte[] pngBytes = textureBackground.EncodeToPNG();
			Debug.LogWarning("bytes screenshot: " + pngBytes.Length / 1024 + " KB");
			MemoryStream vimSmallPreview = new MemoryStream(pngBytes);
			Texture2D preview = aux.TextureHelper.CropAndResize(textureBackground, 231, 174);
			MemoryStream vimMidPreview = new MemoryStream(preview.EncodeToJPG());
			UnityEngine.Object.Destroy(preview);
			snapshot = new Snapshot("snapshot.png", vimSmallPreview, vimMidPreview);
		}
		SceneSheet sceneSheet = Singleton<SceneSheet>.Instance;
		vim.Marker.Sheet sheet = null;
		if (createdOnSheet)
		{
			DebugLog("sheetPass from viewer existing Sheet");
			Sheet sheetDoc = sheetData.sheetDoc;
			SSheet sSheet = sheetDoc.sheet;
			// The port id is kept only when the sheet maps onto 3D; otherwise it is an empty
			// string. Sheets placed in 2D are always stored with is3d false.
			string portId = ((!sheetData.mapsOn3D) ? string.Empty : sheetData.portId);
			bool is3d = false;
			if (sSheet != null)
			{
				DebugLog("has SSheet");
				// The aspect ratio stays 0 when the SSheet has no outline. Otherwise it is width
				// over height: a 420 by 297 sheet gives about 1.414.
				float ratio = 0f;
				if (sSheet.outline != null)
				{
					Vector2 sheetSize = SheetsHelper.GetSheetSize(sSheet);
					ratio = sheetSize.x / sheetSize.y;
				}
				sheet = new vim.Marker.Sheet(sSheet.name, sSheet.number, sSheet.id, sSheet.guid, aux.TypeHelper.ToMrkrV2(sheetData.viewCenter), sheetData.viewZoom, aux.TypeHelper.ToMrkrV2(sheetData.markerPosSheet), portId, default(vim.Marker.Vector3), is3d, ratio, sheetDoc.UUID);
			}
			else
			{
				DebugLog("no SSheet");
				sheet = new vim.Marker.Sheet(aux.ProjectHelper.Name(sheetDoc), "TODO number", 0, null, aux.TypeHelper.ToMrkrV2(sheetData.viewCenter), sheetData.viewZoom, aux.TypeHelper.ToMrkrV2(sheetData.markerPosSheet), portId, default(vim.Marker.Vector3), is3d, 1f, sheetDoc.UUID);
			}
		}
		else if (smarker != null)
		{
			if (smarker.sheet != null)
			{
				DebugLog("sheetPass from external CAD sheet");
				sheet = new vim.Marker.Sheet(smarker.version, smarker.sheet);
			}
		}
		else if (sceneSheet.IsActive())
		{
			DebugLog("sheetPass from sheet in scene");
			bool is3d = true;
			SSheet currentSSheet = sceneSheet.currentSSheet;
			Vector2 sheetSize = SheetsHelper.GetSheetSize(currentSSheet);
			sheet = new vim.Marker.Sheet(currentSSheet.name, currentSSheet.number, currentSSheet.id, currentSSheet.guid, aux.TypeHelper.ToMrkrV2(Vector2.zero), 0f, aux.TypeHelper.ToMrkrV2(Vector2.zero), sceneSheet.sheetPort.Id, aux.TypeHelper.ToMrkrV3(sceneSheet.GetSheetContainer().position), is3d, sheetSize.x / sheetSize.y, sceneSheet.currentSheetDoc.UUID);
		}
		string userEmail = Singleton<AccountController>.Instance.UserEmail;
		vim.Marker marker;
		List<Selection> list;
		int highlightedCount;
		// External markers keep their own GUID, reporter, selections and section cuts. Local
		// markers use the current user as reporter, the selections passed in, and the live section
		// cut, or no cuts for sheet-created issues.
		if (smarker != null)
		{
			DebugLog("markerData from external smarker");
			list = smarker.getSelections();
			highlightedCount = ((list != null) ? list.Count : 0);
			marker = new vim.Marker(smarker.GUID, smarker.reporter, cameraTransform, snapshot, list, smarker.getSectioncuts(smarker.version), sheet, null, markups)
			{
				Title = title
			};
		}
		else
		{
			DebugLog("markerData from local props");
			List<vim.Marker.Plane> sectioncuts = ((!createdOnSheet) ? GetCurrentCut() : new List<vim.Marker.Plane>());
			highlightedCount = ((selections != null) ? selections.Count : 0);
			marker = new vim.Marker(userEmail, cameraTransform, snapshot, selections, sectioncuts, sheet, null, markups)
			{
				Title = title
			};
		}
		// Statistics keys describe how the issue was made. Values are the strings "true" or
		// "false", or counts; Markups is "0" when the list is null.
		Dictionary<string, string> dictionary = new Dictionary<string, string>();
		dictionary["CreatedFromCAD"] = ((smarker != null) ? "true" : "false");
		dictionary["CreatedOn2D"] = ((sheet != null && !sheet.Is3d) ? "true" : "false");
		dictionary["Has3DCamera"] = ((cameraTransform != null) ? "true" : "false");
		dictionary["HasTexture"] = ((snapshot != null) ? "true" : "false");
		dictionary["Markups"] = markups?.Count.ToString() ?? "0";
		dictionary["SheetIn3D"] = ((sheet != null && sheet.Is3d) ? "true" : "false");
		dictionary["highlighted"] = highlightedCount.ToString();
		Statistics.AddStat(StatActionType.CreateNewIssue, dictionary);
		// The creator always becomes the only watcher, replacing any watchers the constructor set.
		marker.Watchers = new List<string> { userEmail };
		MarkerComponent markerComponent = CreateMarkerByData(marker);
		// The markup comment must be built before the screenshot is destroyed on the next line,
		// because it encodes that texture.
		vim.Marker.MarkupsComment data = CreateMarkupComment(issueScreenshot, markups);
		UnityEngine.Object.Destroy(issueScreenshot);
		// The marker is added to the api before its comment, so the comment is attached to an
		// existing marker.
		vim.Marker.api.Add(marker);
		if (data != null) vim.Marker.api.AddComments(marker, new List<vim.Marker.Comment> { data });
		markers.Add(markerComponent);
		RefreshRender();
		// The view jumps to the new issue before OnMarkersAdded and then OnMarkerCreatedByUser
		// fire, so listeners see the view already set.
		SetViewFromMarker(markerComponent);
		if (this.OnMarkersAdded != null)
		{
			this.OnMarkersAdded(new List<MarkerComponent> { markerComponent });
		}
		if (this.OnMarkerCreatedByUser != null)
		{
			this.OnMarkerCreatedByUser(markerComponent);
		}
		return markerComponent;
	}

	/// <summary>
	/// Collects the authoring tool ids of the highlighted objects. The HashSet drops duplicates and
	/// empty ids. The result is null, not an empty list, when nothing qualifies.
	/// </summary>
	public List<Selection> GetHighlghtedObjects()
	{
		Dictionary<SceneBuilder2.ObjectColliderMem, ObjectHighlighter.HighlightColor> currentHightedObjects = Singleton<ObjectHighlighter>.Instance.GetCurrentHightedObjects();
		HashSet<string> hashSet = new HashSet<string>();
		if (currentHightedObjects.Count > 0)
		{
			foreach (KeyValuePair<SceneBuilder2.ObjectColliderMem, ObjectHighlighter.HighlightColor> item in currentHightedObjects)
			{
				string sceneObjectColliderAuthoringToolId = SceneBuilder2.Instance.GetObjectColliderAuthoringToolId(item.Key);
				if (!string.IsNullOrEmpty(sceneObjectColliderAuthoringToolId))
				{
					hashSet.Add(sceneObjectColliderAuthoringToolId);
				}
			}
		}
		List<Selection> result = null;
		if (hashSet.Any())
		{
			result = (from id in hashSet.ToList()
				select new Selection(id)).ToList();
		}
		return result;
	}

	/// <summary>
	/// Tries a single ray straight ahead. If it misses, it tries 8 rays on a 20 degree cone, then
	/// 16 rays on a 45 degree cone. The first hit gives the distance, and false means all 25 rays
	/// missed.
	/// </summary>
	private bool GetViewDistacne(out float distance)
	{
		distance = 0f;
		Camera camera = aux.UnityHelpers.Camera3d;
		if (camera == null)
		{
			return false;
		}
		Ray ray = new Ray(camera.transform.position, camera.transform.forward);
		RaycastHit hitInfo;
		if (aux.UnityHelpers.Raycast(ray, out hitInfo))
		{
			DebugLog("hit forward: " + hitInfo.distance);
			distance = hitInfo.distance;
			return true;
		}
		if (RaysInCone(8, 20f, out distance))
		{
			return true;
		}
		if (RaysInCone(16, 45f, out distance))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Each ray is forward tilted by angleDeg about the camera's right axis, then turned around
	/// forward. For 8 rays the turn angles are 0, 45, 90 and so on up to 315 degrees. The loop
	/// stops at the first hit.
	/// </summary>
	private bool RaysInCone(int raysCount, float angleDeg, out float distance)
	{
		distance = 0f;
		Camera camera = aux.UnityHelpers.Camera3d;
		if (camera == null)
		{
			return false;
		}
		Quaternion tilt = Quaternion.AngleAxis(0f - angleDeg, camera.transform.right);
		Transform transform = camera.transform;
		Vector3 forward = transform.forward;
		Vector3 position = transform.position;
		DebugLog(raysCount + " RaysInCone around " + forward);
		for (int i = 0; i < raysCount; i++)
		{
			float angle = (float)i * 360f / (float)raysCount;
			Vector3 direction = tilt * forward;
			direction = Quaternion.AngleAxis(angle, forward) * direction;
			Ray ray = new Ray(position, direction);
			RaycastHit hitInfo;
			if (aux.UnityHelpers.Raycast(ray, out hitInfo))
			{
				DebugLog("hit: " + hitInfo.distance);
				distance = hitInfo.distance;
				return true;
			}
		}
		return false;
	}

	private void DebugLog(string str)
	{
		if (logging)
		{
			Debug.LogWarning(str);
		}
	}

	/// <summary>
	/// Captures the active section clipping: the six box planes for a clipping cube, or the single
	/// plane otherwise. When clipping is off or not section clipping, the list is empty.
	/// </summary>
	private List<vim.Marker.Plane> GetCurrentCut()
	{
		List<vim.Marker.Plane> list = new List<vim.Marker.Plane>();
		if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsSectionClipping)
		{
			if (SceneBuilder2.Instance.IsClippingCube)
			{
				// Planes are stored with toMinusMarkerPlane; SetViewFromMarker turns them back
				// with toMinusUnityPlane.
				list.AddRange(SceneBuilder2.Instance.clippingBoxPlanes.ConvertAll<vim.Marker.Plane>(aux.TypeHelper.toMinusMarkerPlane));
			}
			else
			{
				list.Add(aux.TypeHelper.toMinusMarkerPlane(SceneBuilder2.Instance.ClippingPlane));
			}
		}
		return list;
	}

	/// <summary>
	/// An arrow click in the list behaves exactly like a double click.
	/// </summary>
	public void MarkerArrowClickedInGUI(MarkerComponent component)
	{
		MarkerDoubleClickedInGUI(component);
	}

	public void MarkerClickedInGUI(MarkerComponent component)
	{
		SetViewFromMarker(component);
		if (this.OnMarkerClickedInGUI != null)
		{
			this.OnMarkerClickedInGUI(component);
		}
	}

	public void MarkerDoubleClickedInGUI(MarkerComponent component)
	{
		// A double click sends the marker to the external viewer master before local listeners are
		// told.
		SendMarkerSelectionOutside(component.data, true);
		if (this.OnMarkerDoubleClickedInGUI != null)
		{
			this.OnMarkerDoubleClickedInGUI(component);
		}
	}

	public void SendMarkerSelectionOutside(vim.Marker marker, bool markerDoubleClick)
	{
		if (marker != null)
		{
			// Passes the clash toolbar flags along; OnMarkerViewFinish receives the result code.
			DorviLin.ViewerMaster.instance.OpMarkerView(marker, markerDoubleClick, Singleton<ClashToolbar>.Instance.GetFlags(), OnMarkerViewFinish);
		}
	}

	private void OnMarkerViewFinish(int result)
	{
		// Result -101 shows the warning text, 0 records a jump-to-CAD statistic, and any other
		// code is ignored.
		if (result == -101)
		{
			aux.Trace.Warning("This operation is not allowed when Perspective View is shown in Revit.You must close or minimize current view.");
		}
		else if (result == 0)
		{
			Statistics.AddStat(StatActionType.IssueJumpToCAD);
		}
	}

	/// <summary>
	/// Clicks on scene objects are ignored while markers are not enabled.
	/// </summary>
	public void OnMarkerMouseDown(IssueGOBase gObj)
	{
		if (!IsMarkersEnabled())
		{
			return;
		}
		MarkerComponent mcomp = gObj.mcomp;
		if (mcomp != null)
		{
			// Clicking an ordinary marker moves the camera. Clicking a clash object moves it only
			// on the map screen; elsewhere only the clipping, highlighting and render state are
			// applied.
			bool reposition = !gObj.IsClash() || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN;
			OnMarkerMouseDown(mcomp, reposition);
		}
	}

	private void OnMarkerMouseDown(MarkerComponent marker, bool reposition)
	{
		if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN)
		{
			Statistics.AddStat(StatActionType.MapIssueJump);
		}
		// With the issue tracker and the GUI visible the 3D mode is chosen; otherwise markup mode
		// is turned on.
		if (Singleton<IssueTrackerScreen>.Instance.Visible && VRGUI.IsGUIVisible())
		{
			Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode3D);
		}
		else
		{
			Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
		}
		if (this.OnMarkerClickedInScene != null)
		{
			this.OnMarkerClickedInScene(marker);
		}
		Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
		SetViewFromMarker(marker, reposition);
	}

	public void ToMarkerFromGallery(vim.Marker mrk)
	{
		ToMarkerFromGallery(mrk.GUID);
	}

	/// <summary>
	/// Unknown GUIDs are ignored, so no view change happens and no event fires.
	/// </summary>
	public void ToMarkerFromGallery(Guid mrkGuid)
	{
		MarkerComponent markerComponent = markers.Find((MarkerComponent m) => m.data.GUID == mrkGuid);
		if (markerComponent != null)
		{
			SetViewFromMarker(markerComponent);
			if (this.OnToMarkerFromGallery != null)
			{
				this.OnToMarkerFromGallery(markerComponent);
			}
		}
	}

	/// <summary>
	/// Rebuilds the scene for the marker in a fixed order: clipping, render settings, the sheet
	/// shown in 3D, highlighting and transparency, and finally the camera flight. It does nothing
	/// without a loaded scene.
	/// </summary>
	public void SetViewFromMarker(MarkerComponent component, bool reposition = true)
	{
		if (SceneBuilder2.Instance == null)
		{
			return;
		}
		if (component == null)
		{
			return;
		}
		vim.Marker data = component.data;
		List<vim.Marker.Plane> sectioncuts = data.Sectioncuts;
		// One stored plane becomes a section plane. Six become a section box, using the clash
		// toolbar's box settings for clashes. Other non-zero counts leave the current clipping as
		// it is, while no cuts disable clipping.
		if (sectioncuts != null && sectioncuts.Count > 0)
		{
			if (sectioncuts.Count == 1)
			{
				Singleton<SectionCut>.Instance.SetSectionPlane(aux.TypeHelper.toMinusUnityPlane(sectioncuts[0]), Vector3.zero);
			}
			else if (sectioncuts.Count == 6)
			{
				if (data.IsExistClash())
				{
					Singleton<ClashToolbar>.Instance.ApplyCurrentSectionBoxSettings(data);
				}
				else
				{
					Singleton<SectionCube>.Instance.SetSectionCube(data);
				}
			}
		}
		else
		{
			SceneBuilder2.Instance.DisableClipping();
		}
		if (data.IsExistClash())
		{
			Singleton<ClashToolbar>.Instance.ApplyCurrentRenderSetting();
		}
		else
		{
			SceneBuilder2.doRender = true;
		}
		bool sheetShown = false;
		vim.Marker.Sheet sheetData = data.sheet;
		// A 3D-placed sheet is shown only if its document and the viewport with the stored port id
		// still exist; otherwise the sheet is cleared below.
		if (sheetData != null && sheetData.Is3d)
		{
			Sheet sheetDoc = SheetsHelper.GetSheetDoc(sheetData);
			if (sheetDoc != null && sheetDoc.sheet != null)
			{
				SViewPort sViewPort = sheetDoc.sheet.viewPorts.Find((SViewPort p) => p.Id == sheetData.PortId);
				if (sViewPort != null)
				{
					sheetShown = true;
					Singleton<SceneSheet>.Instance.SetSheet(sheetDoc, sViewPort, aux.TypeHelper.ToV3(sheetData.Position3d));
				}
			}
		}
		if (!sheetShown)
		{
			Singleton<SectionCut>.Instance.ClearSheet();
		}
		// Clashes use the toolbar's transparency. Highlighted selections make all other objects
		// transparent. Without highlights, highlighting and transparency are reset and the layers
		// made opaque.
		bool isClash = data.IsExistClash();
		bool highlighted = TryHighlightSelections(data);
		if (isClash)
		{
			Singleton<ClashToolbar>.Instance.ApplyCurrentTransparencySetting();
		}
		else if (highlighted)
		{
			LayerItemsTransparator.MakeAllObjectsTransparent();
		}
		else
		{
			Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
			LayerItemsTransparator.ResetTransparency();
			Singleton<LayersTable>.Instance.SetOpaque(true);
		}
		// The camera moves only when asked to and when a camera was stored; sheet-only markers
		// keep the current view.
		if (reposition && data.Camera != null)
		{
			CameraTransform camera = data.Camera;
			Vector3 forward = aux.TypeHelper.ToV3(camera.Forward);
			Vector3 up = aux.TypeHelper.ToV3(camera.Up);
			// The up vector is passed by reference and may be adjusted by ToCameraEuler before the
			// flight.
			aux.UnityHelpers.ToCameraEuler(forward, ref up);
			Vector3 position = aux.TypeHelper.ToV3(camera.Position);
			// Rotation is animated unless the issue tracker is visible in 3D mode.
			bool animateRotation = !Singleton<IssueTrackerScreen>.Instance.Visible || Singleton<ToggleIssueModes>.Instance.current != ToggleIssueModes.Mode.Mode3D;
			Singleton<AdvancedCamera>.Instance.FlyCamera(position, forward, up, animateRotation);
		}
	}

	/// <summary>
	/// Objects highlighted by the last successful TryHighlightSelections. It is set to null when
	/// nothing was highlighted.
	/// </summary>
	public List<SceneBuilder2.ObjectColliderMem> lastHighlightedObjects { get; private set; }

	/// <summary>
	/// Turns on the depth texture of the 3D camera before highlighting. It then keeps a copy of the
	/// highlighted objects, or null.
	/// </summary>
	public bool TryHighlightSelections(vim.Marker data)
	{
		if (aux.UnityHelpers.Camera3d != null)
		{
			aux.UnityHelpers.Camera3d.depthTextureMode |= DepthTextureMode.Depth;
		}
		List<SceneBuilder2.ObjectColliderMem> objects = new List<SceneBuilder2.ObjectColliderMem>();
		bool highlighted = TryHighlightSelections(data, out objects);
		if (highlighted)
		{
			lastHighlightedObjects = new List<SceneBuilder2.ObjectColliderMem>(objects);
		}
		else
		{
			lastHighlightedObjects = null;
		}
		return highlighted;
	}

	/// <summary>
	/// Gathers highlight data for each selection and its relatives, then highlights all of them in
	/// one call. It returns false when there is no scene, no selection, or no match.
	/// </summary>
	private bool TryHighlightSelections(vim.Marker data, out List<SceneBuilder2.ObjectColliderMem> objects)
	{
		List<ObjectHighlighter.HighlightData> list = new List<ObjectHighlighter.HighlightData>();
		objects = new List<SceneBuilder2.ObjectColliderMem>();
		List<Selection> selections = data.Selections;
		if (SceneBuilder2.Instance == null)
		{
			return false;
		}
		if (selections != null && selections.Count > 0)
		{
			bool redClashOpaque = Singleton<ClashToolbar>.Instance.RedClashOpaque;
			for (int i = 0; i < selections.Count; i++)
			{
				Color c;
				bool opaque;
				// For clashes, even indexes use the first clash colour with RedClashOpaque, and
				// odd indexes use the second colour with the opposite. With three selections,
				// indexes 0 and 2 get the first colour and 1 gets the second.
				if (data.IsExistClash())
				{
					if (i % 2 == 0)
					{
						c = clashOneColor;
						opaque = redClashOpaque;
					}
					else
					{
						c = clashSecondColor;
						opaque = !redClashOpaque;
					}
				}
				else
				{
					c = selectionColor;
					opaque = false;
				}
				List<ObjectHighlighter.HighlightData> relatives = ObjectHighlighter.GetRelatives(selections[i].AuthoringToolId, c, data.IsExistClash(), opaque);
				list.AddRange(relatives);
			}
			if (list.Any())
			{
				Singleton<ObjectHighlighter>.Instance.HighLightObjects(list);
				objects = list.ConvertAll((ObjectHighlighter.HighlightData hl) => hl.obj);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The full screenshot is encoded as JPG, together with a 231 by 174 preview. The comment is
	/// attributed to the current user and uses the mime entry at index 1. screenShotTexture must
	/// not be null.
	/// </summary>
	public static vim.Marker.MarkupsComment CreateMarkupComment(Texture2D screenShotTexture, List<Markup> vimMarkups)
	{
		byte[] bytes = screenShotTexture.EncodeToJPG();
		Texture2D preview = aux.TextureHelper.CropAndResize(screenShotTexture, 231, 174);
		MemoryStream vimSmallPreview = new MemoryStream(bytes);
		MemoryStream vimMidPreview = new MemoryStream(preview.EncodeToJPG());
		UnityEngine.Object.Destroy(preview);
		string minorMime = vim.Marker.BaseAttachmentComment.Mime[1];
		string userEmail = Singleton<AccountController>.Instance.UserEmail;
		return new vim.Marker.MarkupsComment(userEmail, vimMarkups, minorMime, vimSmallPreview.Length, "snapshot", vimSmallPreview, vimMidPreview);
	}

	public void Send(vim.Marker marker, List<Comment> comments)
	{
		// Comment times are updated through the api before the comments are sent.
		vim.Marker.api.UpdateCreatedTime(comments);
		vim.Marker.api.AddComments(marker, comments);
	}

	/// <summary>
	/// Deletes on the api first and then removes locally. A later deletion notice for the same GUID
	/// finds no component and does nothing.
	/// </summary>
	public void DeleteMarkers(List<MarkerComponent> components)
	{
		foreach (MarkerComponent component in components)
		{
			vim.Marker.api.Delete(component.data);
		}
		DeleteMarkersLocaly(components);
	}

	/// <summary>
	/// Each component leaves the list, loses its scene objects and its stored attachments.
	/// Listeners are told once with the whole list, then notifications are recounted.
	/// </summary>
	private void DeleteMarkersLocaly(List<MarkerComponent> components)
	{
		foreach (MarkerComponent component in components)
		{
			markers.Remove(component);
			component.DestroyObjects();
			storage.DeleteMarker(component.data);
		}
		RefreshRender();
		if (this.OnMarkersDeleted != null)
		{
			this.OnMarkersDeleted(components);
		}
		RefreshNotifications();
	}

	public bool MarkerExists(MarkerComponent component)
	{
		if (component == null)
		{
			return false;
		}
		return markers.Contains(component);
	}

	/// <summary>
	/// Requires both a successful project open and the Issues capability of the current user.
	/// </summary>
	public bool IsMarkersEnabled()
	{
		bool opened = openMarkersResult.res == amazon.lib.Result.OK;
		return opened && IsMarkersBought();
	}

	/// <summary>
	/// Viewing also works when startup settings mark the binary as consolidated, even if markers
	/// are not enabled.
	/// </summary>
	public bool IsMarkersEnabledForView()
	{
		return IsMarkersEnabled() || config.StartupSettings.IsBinaryConsolidated;
	}

	public bool IsMarkersBought()
	{
		if (UserInfo.CurrentUser == null)
		{
			return false;
		}
		if (!UserInfo.CurrentUser.Caps.Issues)
		{
			return false;
		}
		return true;
	}

	public void ShowMarkersLockedMessage()
	{
		ShowMarkersLockedMessage(markers: true);
	}

	public void ShowAttachmentsLockedMessage()
	{
		ShowMarkersLockedMessage(markers: false);
	}

	/// <summary>
	/// The message depends on the open result: access denied, locked, or otherwise a note when the
	/// signed-in user lacks the Issues capability. It shows nothing when there is no user or the
	/// user has the capability.
	/// </summary>
	private void ShowMarkersLockedMessage(bool markers)
	{
		if (openMarkersResult.res == amazon.lib.Result.ACCESS_DENIED)
		{
			if (markers)
			{
				global::aux.Trace.Warning(global::aux.UserText.issueTrackerCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject);
			}
			else
			{
				global::aux.Trace.Warning(global::aux.UserText.attachmentsCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject);
			}
		}
		else if (openMarkersResult.res == amazon.lib.Result.LOCKED_FEATURE_IS_LOCKED)
		{
			global::aux.Trace.Warning(global::aux.UserText.issuesAreLockedByAnotherProgram);
		}
		else
		{
			if (UserInfo.CurrentUser == null || UserInfo.CurrentUser.Caps.Issues)
			{
				return;
			}
			string msg = $"Issue Tracker feature is not paid for account '{UserInfo.CurrentUser.EMail}'. Please check Evvirel website for more information.";
			global::aux.Trace.Warning(msg);
		}
	}

	/// <summary>
	/// Permission checks go straight to the api; a null marker asks about the operation in general.
	/// </summary>
	public bool IsEnabled(vim.Marker.OP op, vim.Marker marker = null)
	{
		return vim.Marker.api.IsEnable(marker, op);
	}

	public bool CanChangeSomeStatus(vim.Marker marker)
	{
		return vim.Marker.api.IsEnable(marker, vim.Marker.OP.CHANGE_ISSUE_STATUS);
	}

	public bool CanCloseIssue(vim.Marker marker)
	{
		return vim.Marker.api.IsEnable(marker, vim.Marker.OP.CLOSED);
	}

	private void FirePermissionsChanged()
	{
		if (this.OnPermissionsChanged != null)
		{
			this.OnPermissionsChanged();
		}
	}

	/// <summary>
	/// Does nothing if the status is unchanged. Otherwise it records a statistic, sets the status
	/// and sends it when applyImmediately is true. The scene is refreshed even when sending is
	/// deferred.
	/// </summary>
	public void ChangeStatus(vim.Marker marker, vim.Marker.StatusEnum status, bool applyImmediately = true)
	{
		vim.Marker.StatusEnum currentStatus = marker.Status;
		if (currentStatus == status)
		{
			return;
		}
		SendStatusStatistic(status);
		marker.Status = status;
		if (applyImmediately)
		{
			vim.Marker.api.Change(marker, true);
		}
		RefreshRender();
	}

	private void SendStatusStatistic(vim.Marker.StatusEnum eStatus)
	{
		Statistics.AddStat(StatActionType.IssueChangeStatus);
	}

	/// <summary>
	/// The title is always set and counted, even if it is unchanged.
	/// </summary>
	public void ChangeTitle(vim.Marker marker, string title, bool applyImmediately = true)
	{
		marker.Title = title;
		if (applyImmediately)
		{
			vim.Marker.api.Change(marker, true);
		}
		Statistics.AddStat(StatActionType.IssueChangeTitle);
	}

	/// <summary>
	/// Only an actual change of the email sets the field, sends it and records a statistic.
	/// </summary>
	public void ChangeAssignee(vim.Marker marker, string email, bool applyImmediately = true)
	{
		if (marker.Assigned != email)
		{
			marker.Assigned = email;
			if (applyImmediately)
			{
				vim.Marker.api.Change(marker, true);
			}
			Statistics.AddStat(StatActionType.IssueChangeAssigne);
		}
	}

	public void ChangeReporter(vim.Marker marker, string email, bool applyImmediately = true)
	{
		if (marker.Reporter != email)
		{
			marker.Reporter = email;
			if (applyImmediately)
			{
				vim.Marker.api.Change(marker, true);
			}
			Statistics.AddStat(StatActionType.IssueChangeReporter);
		}
	}

	/// <summary>
	/// Treated as unchanged when both lists have the same count and every old email appears in the
	/// new list. Order does not matter, and duplicates can hide a change: old [a,a,b] and new
	/// [a,b,b] count as equal.
	/// </summary>
	public void ChangeWatchers(vim.Marker marker, List<string> emails, bool applyImmediately = true)
	{
		List<string> oldWatchers = new List<string>(aux.TypeHelper.notNullWatchers(marker));
		List<string> newWatchers = new List<string>(emails);
		if (oldWatchers.Count == newWatchers.Count && oldWatchers.TrueForAll((string w) => newWatchers.Exists((string w2) => w2 == w)))
		{
			return;
		}
		marker.Watchers = newWatchers;
		Statistics.AddStat(StatActionType.IssueChangeWatchers);
		if (applyImmediately)
		{
			vim.Marker.api.Change(marker, true);
		}
	}

	/// <summary>
	/// Adds only emails not already watching and keeps the existing order. Duplicates within emails
	/// are all added, because each candidate is checked only against the old list.
	/// </summary>
	public void AddWatchers(vim.Marker marker, List<string> emails, bool applyImmediately = true)
	{
		List<string> oldWatchers = new List<string>(aux.TypeHelper.notNullWatchers(marker));
		List<string> candidates = new List<string>(emails);
		List<string> newWatchers = candidates.FindAll((string w) => !oldWatchers.Contains(w));
		if (!newWatchers.Any())
		{
			return;
		}
		oldWatchers.AddRange(newWatchers);
		marker.Watchers = oldWatchers;
		Statistics.AddStat(StatActionType.IssueChangeWatchers);
		if (applyImmediately)
		{
			vim.Marker.api.Change(marker, true);
		}
	}

	/// <summary>
	/// Local dates are converted to UTC, and other kinds are used as given. Whole hours are
	/// truncated, so a change of under one hour, for example 40 minutes, is ignored.
	/// </summary>
	public void ChangeDeadline(vim.Marker marker, DateTime date, bool applyImmediately = true)
	{
		DateTime utcDate = date;
		if (date.Kind == DateTimeKind.Local)
		{
			utcDate = date.ToUniversalTime();
		}
		int hoursDiff = Mathf.Abs((int)(utcDate - marker.Deadline).TotalHours);
		if (hoursDiff > 0)
		{
			marker.Deadline = utcDate;
			if (applyImmediately)
			{
				vim.Marker.api.Change(marker, true);
			}
			Statistics.AddStat(StatActionType.IssueChangeDeadline);
		}
	}

	/// <summary>
	/// Uses the same count-and-contains comparison as ChangeWatchers. On a change the tags are
	/// replaced with a copy of the given list.
	/// </summary>
	public void ChangeTags(vim.Marker marker, List<string> list, bool applyImmediately = true)
	{
		List<string> oldTags = new List<string>(aux.TypeHelper.notNullTags(marker));
		List<string> newTags = new List<string>(list);
		if (oldTags.Count == newTags.Count && oldTags.TrueForAll((string w) => newTags.Exists((string w2) => w2 == w)))
		{
			return;
		}
		marker.Tags = new List<string>(list);
		if (applyImmediately)
		{
			vim.Marker.api.Change(marker, true);
		}
		Statistics.AddStat(StatActionType.IssueChangeTags);
	}

	/// <summary>
	/// Appends only tags the marker does not already have, then sends the change if requested.
	/// </summary>
	public void AddTags(vim.Marker marker, List<string> list, bool applyImmediately = true)
	{
		List<string> oldTags = new List<string>(aux.TypeHelper.notNullTags(marker));
		List<string> candidates = new List<string>(list);
		List<string> newTags = candidates.FindAll((string w) => !oldTags.Contains(w));
		if (!newTags.Any())
		{
			return;
		}
		oldTags.AddRange(newTags);
		marker.Tags = oldTags;
		Statistics.AddStat(StatActionType.IssueChangeTags);
		if (applyImmediately)
		{
			vim.Marker.api.Change(marker, true);
		}
	}

	/// <summary>
	/// The unread state is read before the api marks comments read, so the event and the recount
	/// happen only if something was unread.
	/// </summary>
	public void ReadComments(MarkerComponent markerComp)
	{
		bool hadUnread = markerComp.data.UnreadComments > 0;
		vim.Marker.api.ReadedComments(markerComp.data);
		if (hadUnread)
		{
			if (this.OnCommentsReaded != null)
			{
				this.OnCommentsReaded(markerComp);
			}
			RefreshNotifications();
		}
	}

	/// <summary>
	/// Same pattern for the marker itself: the Unread flag is captured first, and listeners hear
	/// about it only if it changes.
	/// </summary>
	public void ReadMarker(MarkerComponent markerComp)
	{
		bool unread = markerComp.data.Unread;
		vim.Marker.api.Readed(markerComp.data);
		if (unread)
		{
			if (this.OnMarkerReaded != null)
			{
				this.OnMarkerReaded(markerComp);
			}
			RefreshNotifications();
		}
	}

	/// <summary>
	/// Making an issue private first adds the current user to the watchers. That watcher change may
	/// already be sent, before visibility switches to Watchers.
	/// </summary>
	public void SetAccess(vim.Marker marker, bool isPublic, bool applyImmediately = true)
	{
		if (!isPublic)
		{
			AddUserToTheWatchers(marker, applyImmediately);
		}
		marker.Visibility = ((!isPublic) ? vim.Marker.VisibilityEnum.Watchers : vim.Marker.VisibilityEnum.All);
		if (applyImmediately)
		{
			vim.Marker.api.Change(marker, true);
		}
		Statistics.AddStat(StatActionType.IssueChangePublic);
	}

	/// <summary>
	/// Adds the current user's email when missing and sends it through ChangeWatchers, with the
	/// same applyImmediately setting.
	/// </summary>
	private void AddUserToTheWatchers(vim.Marker marker, bool applyImmediately = true)
	{
		List<string> list = new List<string>(aux.TypeHelper.notNullWatchers(marker));
		string userEmail = Singleton<AccountController>.Instance.UserEmail;
		bool isWatcher = UserIsWatcher(marker);
		if (!isWatcher)
		{
			list.Add(userEmail);
			ChangeWatchers(marker, list, applyImmediately);
		}
	}

	public void RefreshMarkersVisibility()
	{
		refreshMarkersVisibility(markers);
	}

	public void RefreshMarkersVisibility(List<MarkerComponent> pmarkers)
	{
		refreshMarkersVisibility(pmarkers);
	}

	public void ToggleMarkerVisible(MarkerComponent markerComp, bool visible)
	{
		if (markerComp != null)
		{
			markerComp.ToggleMarkerVisible(visible);
			RefreshRender();
		}
	}

	public void ToggleMarkersVisible(List<MarkerComponent> markersList, bool visible)
	{
		foreach (MarkerComponent item in markersList)
		{
			if (item != null)
			{
				item.ToggleMarkerVisible(visible);
			}
		}
		RefreshRender();
	}

	/// <summary>
	/// Asks an opened scene to render again; without one, it does nothing.
	/// </summary>
	private void RefreshRender()
	{
		if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.IsOpened)
		{
			SceneBuilder2.Instance.renderDisableScreenshotRequest();
		}
	}

	/// <summary>
	/// Markers whose GUID is already in the list only raise a Header change. New ones get
	/// attachments refreshed and a component built. OnMarkersAdded fires even when the list of new
	/// markers is empty.
	/// </summary>
	private void API_HandleMarkersAdded(List<vim.Marker> datas)
	{
		List<MarkerComponent> newMarkers = new List<MarkerComponent>();
		foreach (vim.Marker data in datas)
		{
			MarkerComponent markerComponent = markers.Find((MarkerComponent m) => m.data.GUID == data.GUID);
			if (markerComponent == null)
			{
				storage.RefreshAttaches(data);
				MarkerComponent createdMarker = CreateMarkerByData(data);
				markers.Add(createdMarker);
				newMarkers.Add(createdMarker);
			}
			else if (this.OnMarkerChanged != null)
			{
				this.OnMarkerChanged(markerComponent, Field.Header);
			}
		}
		if (this.OnMarkersAdded != null)
		{
			this.OnMarkersAdded(newMarkers);
		}
		RefreshNotifications();
	}

	/// <summary>
	/// Re-applies the status colour and raises a Header change for every marker, then recounts
	/// notifications, refreshes the scene and signals the return from offline.
	/// </summary>
	private void API_OnMarkersChanged()
	{
		foreach (MarkerComponent marker in markers)
		{
			marker.SetStatusColor(marker.data.Status);
			if (this.OnMarkerChanged != null)
			{
				this.OnMarkerChanged(marker, Field.Header);
			}
		}
		RefreshNotifications();
		RefreshRender();
		if (this.OnReturnerdFromOffline != null)
		{
			this.OnReturnerdFromOffline();
		}
	}

	/// <summary>
	/// Changes for markers not in the list are ignored.
	/// </summary>
	private void API_HandleMarkerChanged(vim.Marker data, Field changed)
	{
		MarkerComponent markerComponent = markers.Find((MarkerComponent m) => m.data.GUID == data.GUID);
		if (markerComponent != null)
		{
			markerComponent.SetStatusColor(data.Status);
			if (this.OnMarkerChanged != null)
			{
				this.OnMarkerChanged(markerComponent, changed);
				RefreshNotifications();
			}
		}
	}

	/// <summary>
	/// A remote deletion removes the local component if it is still present.
	/// </summary>
	private void API_HandleMarkerDeleted(vim.Marker data)
	{
		MarkerComponent markerComponent = markers.Find((MarkerComponent m) => m.data.GUID == data.GUID);
		if (markerComponent != null)
		{
			List<MarkerComponent> components = new List<MarkerComponent> { markerComponent };
			DeleteMarkersLocaly(components);
		}
	}

	private void API_HandleAddedComments(vim.Marker marker, List<Comment> comments)
	{
		OnMarkerAddedComments(marker, comments);
	}

	/// <summary>
	/// Attachments are refreshed even when the marker has no component. Notifications are recounted
	/// only when a listener is subscribed.
	/// </summary>
	private void OnMarkerAddedComments(vim.Marker marker, List<Comment> comments)
	{
		storage.RefreshAttaches(marker);
		MarkerComponent markerComponent = markers.Find((MarkerComponent m) => m.data.GUID == marker.GUID);
		if (markerComponent != null && this.OnMarkerCommentsAdded != null)
		{
			this.OnMarkerCommentsAdded(markerComponent, comments);
			RefreshNotifications();
		}
	}

	/// <summary>
	/// Counts the sync as a running task until its callback completes.
	/// </summary>
	private void SyncList()
	{
		IncreaseTasks();
		vim.Marker.api.SyncList(SyncListFinished);
	}

	private void SyncListFinished(amazon.lib.ResultInfo result, int progress)
	{
		// The task ends on 100 percent progress or on any non-zero result code; intermediate
		// progress calls keep it running.
		if (progress == 100 || result.res != 0)
		{
			DecreaseTasks();
		}
	}

	/// <summary>
	/// Like SyncList, but onFinish runs once when the comment sync completes or fails.
	/// </summary>
	public void SyncComments(vim.Marker marker, Action onFinish)
	{
		IncreaseTasks();
		Action<amazon.lib.ResultInfo, int, vim.Marker> cb = delegate(amazon.lib.ResultInfo result, int progress, vim.Marker mrk)
		{
			if (progress == 100 || result.res != 0)
			{
				DecreaseTasks();
				if (onFinish != null)
				{
					onFinish();
				}
			}
		};
		vim.Marker.api.SyncComments(marker, cb);
	}

	/// <summary>
	/// Only the transition from 0 to 1 raises taskStarted; overlapping tasks raise it once.
	/// </summary>
	public void IncreaseTasks()
	{
		tasks++;
		if (tasks == 1 && this.taskStarted != null)
		{
			this.taskStarted();
		}
	}

	/// <summary>
	/// taskFinished is raised every time the counter reaches 0 or less after a decrement.
	/// </summary>
	public void DecreaseTasks()
	{
		tasks--;
		if (tasks <= 0 && this.taskFinished != null)
		{
			this.taskFinished();
		}
	}

	/// <summary>
	/// Counts markers that are unread or have unread comments and pass ShowNotification. The event
	/// fires on any change while the top toolbar exists, and the sound plays only on an increase.
	/// Going from 2 to 3 does both; from 3 to 2 it only fires the event.
	/// </summary>
	private void RefreshNotifications()
	{
		List<MarkerComponent> list = markers.Where((MarkerComponent m) => (m.data.Unread || m.data.UnreadComments > 0) && aux.TypeHelper.ShowNotification(m.data)).ToList();
		int count = list.Count;
		if (lastNotificationsCount != count && Singleton<SuperTopToolbar>.Instance != null)
		{
			this.OnNotifiactionsChanged(count);
		}
		if (Singleton<AudioPlayer>.Instance != null && count > lastNotificationsCount)
		{
			Singleton<AudioPlayer>.Instance.PlayNewMessage();
		}
		lastNotificationsCount = count;
	}

	/// <summary>
	/// Flushes the marker cache before the api project is closed. Then it destroys scene objects,
	/// clears the list and attachments, and on a normal close recounts to zero so the badge resets.
	/// </summary>
	private void OnBeforeProjectClosed(Project project, bool onApplicatioQuit)
	{
		RevisionControl.MarkesrApi_FlushCache(project, true);
		vim.Marker.api.CloseProject();
		foreach (MarkerComponent marker in markers)
		{
			marker.DestroyObjects();
		}
		RefreshRender();
		markers.Clear();
		if (storage != null)
		{
			storage.Clear();
		}
		if (!onApplicatioQuit)
		{
			RefreshNotifications();
		}
	}

	/// <summary>
	/// Flushes the cache of the loaded project only when the app goes from running to paused;
	/// resuming changes only the stored state.
	/// </summary>
	private void OnApplicationPause(bool _paused)
	{
		if (paused != _paused)
		{
			paused = _paused;
			if (paused)
			{
				Project loadedProject = LoadedProject.Instance;
				if (loadedProject != null)
				{
					RevisionControl.MarkesrApi_FlushCache(loadedProject, true);
				}
			}
		}
	}
}
