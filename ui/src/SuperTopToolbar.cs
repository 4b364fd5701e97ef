/*
 * Runs the application's top toolbar. Start wires its buttons to screen switches and project
 * actions, and keeps their pressed, enabled and interactable looks in step with the current
 * FeaturesController screen, the loaded project and the marker state. Visibility combines five
 * force-hide flags with a list of screens that hide the toolbar; flag setters and state changes
 * call RefreshVisibility, which enables or disables the container. Refresh recomputes every button
 * and is triggered by many project and marker events, but does nothing while the toolbar is
 * hidden. Each frame outside modal states, Update sends the user to the projects gallery when no
 * project is loaded.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using iGUI;
using ui.common;
using ui.screens;
using ui5;
using UnityEngine;
using vim;
using static vim.Marker;

[RequireComponent(typeof(iGUIElement))]
public class SuperTopToolbar : MonoBehaviour
{
	/// <summary>
	/// Resolved through aux.Singleton on every access rather than stored by this class.
	/// </summary>
	public static SuperTopToolbar Instance { get { return aux.Singleton<SuperTopToolbar>.Instance; } }
	[SerializeField]
	ui.common.Area about;
	[SerializeField]
	ProjectMenuController projectMenuController;
    [SerializeField]
    EditProjectMenuController editProjectMenuController;
    [SerializeField]
	ui.common.ToggleButton shareProjectElement;
	[SerializeField]
	MultistateButton syncButton;
    [SerializeField]
    ui.common.ToggleButton mode2d;
	[SerializeField]
	ui.common.ToggleButton mode3d;
	[SerializeField]
	ui.common.ToggleButton modeIssueTracker;
	[SerializeField]
	ui.common.Element notification;
	[SerializeField]
	ui.common.Area editor;
	[SerializeField]
	ui.common.ToggleButton preferences;
	[SerializeField]
	ui.common.Area quitHotKeyElement;
	[SerializeField]
	public List<iGUIElement> gestureBlockers;

    /// <summary>
    /// Holds the iGUIElement on this GameObject and stays null until Awake assigns it; all showing
    /// and hiding goes through its enabled state.
    /// </summary>
    public iGUIElement container
    {
        get;
        private set;
    }

	bool _forceHide = false;
	/// <summary>
	/// Setting the same value again is ignored, so RefreshVisibility runs only on a real change.
	/// </summary>
	public bool forceHide
	{
        get { return _forceHide; }
		set
		{
            if (_forceHide == value) return;

            _forceHide = value;

            RefreshVisibility();
		}
	}

	bool _forceHideOnFullScreen = false;
	public bool forceHideOnFullScreen
	{
        get { return _forceHideOnFullScreen; }
		set
		{
            if (forceHideOnFullScreen == value) return;

            _forceHideOnFullScreen = value;

			RefreshVisibility();
		}
	}

    /// <summary>
    /// Hides the container directly instead of going through RefreshVisibility, which returns early
    /// while this flag is set. Clearing it re-enables the toolbar only if IsVisible is true; for
    /// example, if forceHide is still set, the toolbar stays hidden.
    /// </summary>
    bool _forceHideOnScreenShot = false;
    public bool forceHideOnScreenShot
    {
        get { return _forceHideOnScreenShot; }
        set
        {
            if (_forceHideOnScreenShot == value) return;

            _forceHideOnScreenShot = value;

            if (_forceHideOnScreenShot)
            {
                container.enabled = false;
            }
            else
            {
                if (IsVisible)
                    RefreshVisibility();
            }
        }
    }

	bool _forceHideOnPositionSheetIn3D = false;
	public bool forceHideOnPositionSheetIn3D
	{
        get { return _forceHideOnPositionSheetIn3D; }
		set
		{
            if (_forceHideOnPositionSheetIn3D == value) return;
            
            _forceHideOnPositionSheetIn3D = value;
            
            RefreshVisibility();
		}
	}

    /// <summary>
    /// Same direct hide-and-restore pattern as forceHideOnScreenShot, for the same reason.
    /// </summary>
    bool _forceHideOnNewIssue = false;
    public bool forceHideOnNewIssue
    {
        get { return _forceHideOnNewIssue; }

        set
        {
            if (_forceHideOnNewIssue == value) return;

            _forceHideOnNewIssue = value;

            if (_forceHideOnNewIssue)
            {
                container.enabled = false;
            }
            else
            {
                if (IsVisible)
                    RefreshVisibility();
            }
        }
    }


    public const int height = 33;

	application.logic.FeaturesController featuresController;

	void Awake()
	{
        container = GetComponent<iGUIElement>();
        // Any time the toolbar becomes enabled, the splash skybox is switched off.
        container.enableCallback += e => { Singleton<SplashSkyboxController>.Instance.State = SplashSkyboxController.StateEnum.Off; };
	}

	void Start()
	{
		// In forced VR, sharing and 2D mode are disabled before any handlers are attached.
		if (VRManager.VRForced)
		{
			shareProjectElement.setEnabled(false);
			mode2d.setEnabled(false);
		}

		about.clickCallback     += HandleAboutClick;
		quitHotKeyElement.clickCallback += Platform.Quit;

		editor.setEnabled(false);

		shareProjectElement.clickCallback += HandleShareProjectClick;

		syncButton.clickCallback += ProjectHelper.SyncLoadedProject;

        mode2d.clickCallback += Handle2d;
        mode3d.clickCallback += Handle3d;
        modeIssueTracker.clickCallback += HandleIssueTracker;

		preferences.clickCallback += HandlePreferencesClick;

		featuresController = Singleton<application.logic.FeaturesController>.Instance;
		featuresController.CurrentStateChanged += ProcessStateChanging;

		// All of these events funnel into Refresh. Because Refresh returns early while the toolbar
		// is hidden, the container's enable callback is what brings the buttons up to date once it
		// shows again.
		container.enableCallback += e => { Refresh(); };
		Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += (b) => { Refresh(); };
		LoadedProject.OnProjectAccessChanged += ((ProjectAccess from, ProjectAccess to) => { Refresh(); });
		LoadedProject.OnProjectPropertiesWereChanged += (project) => { Refresh(); };
		LoadedProject.OnProjectSyncActiveWasChanged += Refresh;
		Singleton<Markers2>.Instance.OnNotifiactionsChanged += UpdateMarkersNotifications;
		Singleton<Markers2>.Instance.OnPermissionsChanged += Refresh;
		Singleton<ProjectManager>.Instance.Prj4_ChangedViewerScene += Refresh;

		// The "&& enabled" keeps a button off when something earlier already disabled it; for
		// example, in forced VR the share button stays disabled even when the startup is not
		// binary-consolidated.
		bool binaryConsolidationMode = config.StartupSettings.IsBinaryConsolidated;
		syncButton.setEnabled(!binaryConsolidationMode && syncButton.enabled);
		shareProjectElement.setEnabled(!binaryConsolidationMode && shareProjectElement.enabled);

		// The menu controllers are initialized last, after all subscriptions are in place.
		projectMenuController.Initialize();

        editProjectMenuController.Initialize();
	}

	void Update()
	{
		// While a modal screen, message box or modal box is up, the check for a missing project is
		// skipped.
		if (featuresController.CurrentState == application.logic.ScreensEnum.MODAL_SCREEN ||
			featuresController.CurrentState == application.logic.ScreensEnum.MEASSAGE_BOX ||
			featuresController.CurrentState == application.logic.ScreensEnum.MODAL_BOX)
		{
			return;
		}

		CheckToShowOpenProjectWindow();
	}

	/// <summary>
	/// Switches to PROJECTS_GALLERY_SCREEN only when the platform is initialized, the startup is
	/// not binary-consolidated, the current screen is none of the listed ones and no project is
	/// loaded. It runs every frame, so the switch is retried for as long as these conditions hold.
	/// </summary>
	void CheckToShowOpenProjectWindow()
	{
		if(!Singleton<Platform>.Instance.Initialized) return;
		
		if (config.StartupSettings.IsBinaryConsolidated) return;

		if (featuresController.CurrentState == application.logic.ScreensEnum.PROGRESS_SCREEN ||
			featuresController.CurrentState == application.logic.ScreensEnum.SETTINGS_SCREEN ||
			featuresController.CurrentState == application.logic.ScreensEnum.NEW_PROJECT_SCREEN ||
            featuresController.CurrentState == application.logic.ScreensEnum.ABOUT_SCREEN ||
            featuresController.CurrentState == application.logic.ScreensEnum.PROJECT_REVISINS_SCREEN)
		{
			return;
		}

        if (LoadedProject.Instance != null)
        {
            return;
        }

		ShowOpenProjectWindow();
	}

	/// <summary>
	/// Entering a modal box or message box leaves the toolbar exactly as it was: it is neither
	/// hidden nor refreshed underneath the box.
	/// </summary>
	protected void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
	{
		if (to == application.logic.ScreensEnum.MODAL_BOX ||
			to == application.logic.ScreensEnum.MEASSAGE_BOX)
		{
			return;
		}

		RefreshVisibility();
		Refresh();
	}

	/// <summary>
	/// False when any force-hide flag is set or the current screen is in the list. For example,
	/// ABOUT_SCREEN hides the toolbar even with every flag cleared.
	/// </summary>
	public bool IsVisible
	{
		get
		{
			application.logic.ScreensEnum state = Singleton<application.logic.FeaturesController>.Instance.CurrentState;

			bool res = forceHide || forceHideOnFullScreen || forceHideOnNewIssue ||
				forceHideOnScreenShot || forceHideOnPositionSheetIn3D ||
				state == application.logic.ScreensEnum.INITIALIZATiON ||
				state == application.logic.ScreensEnum.OBSERVER_SCREEN ||
				state == application.logic.ScreensEnum.ABOUT_SCREEN ||
				state == application.logic.ScreensEnum.MODAL_SCREEN ||
			    state == application.logic.ScreensEnum.PROGRESS_SCREEN ||
			    state == application.logic.ScreensEnum.SHEETS_IMPORT_SCREEN ||
			    state == application.logic.ScreensEnum.NEW_PROJECT_SCREEN ||
                state == application.logic.ScreensEnum.DOCUMENT_REVISIONS_SCREEN ||
                state == application.logic.ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN;

			return !res;
		}
	}

	/// <summary>
	/// Returns early while the screenshot or new-issue flag is set, so the container stays disabled
	/// the way their setters left it.
	/// </summary>
	void RefreshVisibility()
	{
		if (forceHideOnScreenShot || forceHideOnNewIssue) return;

		container.setEnabled(IsVisible);
	}

	void Refresh()
	{
		// Button states are not computed while the toolbar is hidden.
		if (!IsVisible) return;

		ralveto.Project lprj = LoadedProject.Instance;
		bool loadedProject = lprj != null;
		bool editEnable = !LoadedProject.AllChangeOperationsDisabled();
		application.logic.ScreensEnum state = Singleton<application.logic.FeaturesController>.Instance.CurrentState;
		
		// Sync needs a loaded project, edits allowed and sync active. It shows state 1 only when
		// the button is active and the project is not local.
		syncButton.Interactable = loadedProject && editEnable && LoadedProject.IsProjectSyncActive;
		syncButton.CurrentState = syncButton.Active && lprj != null && !lprj.IsLocal ? 1 : 0;

		shareProjectElement.CurrentState = state == application.logic.ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN ||
			state == application.logic.ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN ||
			state == application.logic.ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN ? 1 : 0;
		// Short-circuiting on loadedProject keeps lprj from being read when no project is loaded.
		shareProjectElement.Interactable = loadedProject && editEnable && (lprj.IsLocal || lprj.IsEnable(OP.SHARE_LINK));
		
		bool issueTrackerMode = Singleton<IssueTrackerScreen>.Instance.Visible;
		modeIssueTracker.Interactable = loadedProject;
		// The issue-tracker button also appears pressed in the attachments gallery.
		modeIssueTracker.CurrentState = issueTrackerMode || state == application.logic.ScreensEnum.ATTACHMENTS_GALLERY_SCREEN ? 1 : 0;

		mode2d.Interactable = loadedProject;
		// 0 outside the sheet screens. On a sheet screen it is 1 while the issue tracker is shown,
		// otherwise 2. Handle2d treats 2 as already active: on SHEET_FULLVIEW_SCREEN with the
		// tracker hidden, the state is 2 and a click is ignored.
		mode2d.CurrentState = state == application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN || state == application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN
									? (issueTrackerMode ? 1 : 2) : 0;

		var modeSceneEnable = loadedProject && lprj.Prj4_IsExistViewerScene();
		mode3d.Interactable = modeSceneEnable;
		// Always 0 while SceneBuilder2.Instance is null, whatever the screen. Otherwise the same
		// 1/2 rule applies over the listed scene-related screens.
		mode3d.CurrentState = SceneBuilder2.Instance == null ? 0 :
			state == application.logic.ScreensEnum.SCENE_SCREEN ||
			state == application.logic.ScreensEnum.RULER_SCREEN ||
			state == application.logic.ScreensEnum.MAP_SCREEN ||
			state == application.logic.ScreensEnum.SECTION_CUT ||
			state == application.logic.ScreensEnum.TRACK_VIEWER_SCREEN ||
			state == application.logic.ScreensEnum.TRACK_RECORDER_SCREEN ||
			state == application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN ||
			state == application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN ||
			state == application.logic.ScreensEnum.OBJECT_INFO_SCREEN
			? (issueTrackerMode ? 1 : 2) : 0;
		bool cadReferencesExist = loadedProject && lprj.Prj4_IsExistCads();
		preferences.CurrentState = state == application.logic.ScreensEnum.SETTINGS_SCREEN ? 1 : 0;
		
		// The badge is redrawn from the last count Markers2 reported, since this path receives no
		// new count.
		UpdateMarkersNotifications(Singleton<Markers2>.Instance.lastNotificationsCount);

		projectMenuController.Refresh();
		editProjectMenuController.Refresh();
	}

	/// <summary>
	/// A null or empty lastSheetUUID opens the sheets gallery; otherwise that sheet is reopened in
	/// full view.
	/// </summary>
	void OpenLastSheetOrGallery()
	{
		if (string.IsNullOrEmpty(SheetFullViewScreen.lastSheetUUID))
		{
			Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN;
		}
		else
		{
			Singleton<SheetFullViewScreen>.Instance.OpenFullViewAndSetSheet(SheetFullViewScreen.lastSheetUUID, false);
		}
	}

	/// <summary>
	/// A count of 0 or less hides the badge. Counts from 1 to 99 are shown as numbers, for example
	/// 42 as "42"; 150 shows UserText.InfinityChar. The tooltip always carries the exact count, so
	/// 150 still reads "150".
	/// </summary>
	void UpdateMarkersNotifications(int num)
	{
		notification.setEnabled(num > 0);
		notification.Title = num > 0 ? (num <= 99 ? num.ToString() : UserText.InfinityChar) : string.Empty;
		notification.Tooltip = num.ToString();
	}

	void HandleNewProject()
	{
		featuresController.CurrentState = application.logic.ScreensEnum.NEW_PROJECT_SCREEN;
	}

	void ShowOpenProjectWindow()
	{
		featuresController.CurrentState = application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN;
	}

	/// <summary>
	/// Does nothing without a loaded project. A local project whose host DB is locked gets an
	/// error. Any other local project is handed to NewProjectScreen as ProjectToUpload before that
	/// screen is opened. A remote project opens the share settings.
	/// </summary>
	void HandleShareProjectClick()
	{
		ralveto.Project lprj = LoadedProject.Instance;
	
		if (lprj == null) return;

		if (lprj.IsLocal && DorviLin.ViewerMaster.instance.IsLockHostDB)
		{
			aux.Trace.Error(UserText.ErrorProjectIsLocked);
			return;
		}

		if (lprj.IsLocal)
		{
			Singleton<NewProjectScreen>.Instance.ProjectToUpload = LoadedProject.Instance;
			Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.NEW_PROJECT_SCREEN;
		}
		else
		{
			featuresController.CurrentState = application.logic.ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
		}
	}
	
	/// <summary>
	/// Ignored when the button is in state 2. Otherwise the issue tracker is closed; from state 1
	/// the sheet stays open because the full view is already visible, while from any other screen
	/// the last sheet or the gallery is opened.
	/// </summary>
	void Handle2d()
	{
		if (mode2d.CurrentState == 2) return;
		
		var issues = Singleton<IssueTrackerScreen>.Instance;
		issues.CallCloseOnHandler();

		if(!Singleton<SheetFullViewScreen>.Instance.Visible)
		{
			OpenLastSheetOrGallery();
		}
	}
	
	void Handle3d()
	{
		if (mode3d.CurrentState == 2) return;
		
		SceneScreen.Load3d();
	}

	/// <summary>
	/// Ignored while the button shows state 1. With markers enabled for the view, the marker list
	/// is sorted first, then the request goes to the sheet full view if that is the current screen,
	/// and otherwise to the scene screen.
	/// </summary>
	void HandleIssueTracker()
	{
		if (modeIssueTracker.CurrentState == 1) return;
		if(Singleton<Markers2>.Instance.IsMarkersEnabledForView())
		{
			Singleton<IssueTrackerScreen>.Instance.guiMarkers.markersList.SortMarkers();
			if(featuresController.CurrentState == application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN)
			{
				Singleton<SheetFullViewScreen>.Instance.HandleIssueTrackerBtn();
			}
			else
			{
				Singleton<SceneScreen>.Instance.HandleIssueTrackerBtn();
			}
		}
		else
		{
			Singleton<Markers2>.Instance.ShowMarkersLockedMessage();
		}
	}

	void HandleAboutClick()
	{
        featuresController.CurrentState = application.logic.ScreensEnum.ABOUT_SCREEN;
	}

	/// <summary>
	/// Minimizes the left panel, then puts helpVersion into urlTemplate with its dots turned into
	/// underscores; for example, "2.1" becomes "2_1".
	/// </summary>
	void HandleHelpClick()
	{
		Singleton<LeftPanel>.Instance.Minimized = true;

		string version = UserText.helpVersion;
		version = version.Replace('.', '_');
		string url = string.Format(urlTemplate, version);
		aux.UnityHelpers.OpenURL(url);
	}

	void HandlePreferencesClick()
	{
		featuresController.ChangeCurrentState(application.logic.ScreensEnum.SETTINGS_SCREEN);
	}

	const string urlTemplate = "http://help.viewerdocs.example/{0}";
}
