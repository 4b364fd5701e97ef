/*
 * Runs the full-screen sheet viewer. It loads a sheet document by UUID, fetches its content and
 * shows it in either a tiled legacy view or a paged PDF-style view. Over the sheet it layers issue
 * shields, markups, snapshot previews and buttons that open the sheet's viewports in the 3D scene.
 * OpenFullViewAndSetSheet is the central loader, and prev/next buttons, body changes to the open
 * document and some marker selections all go through it. Three flag sets decide whether the top
 * bars and the second toolbar are shown and whether gestures are active; the new-issue,
 * fullscreen, marker-panel, viewport-cropping and snapshot modes each write into them. The static
 * lastSheetUUID lets the screen reopen the last sheet when it becomes the active screen again.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using application.logic;
using ui.common;
using aux;
using iGUI;
using ralveto;
using vim; 
using System.Runtime.Remoting.Messaging;
using System; 
using ui.screens;
using amazon.lib;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class SheetFullViewScreen : ui.common.Screen, ITHandler, ISheetControl, IZoomButtonsHandler
{
    public static SheetFullViewScreen Instance { get { return aux.Singleton<SheetFullViewScreen>.Instance; } }
    /// <summary>
    /// Static, so it survives Clear(). It is assigned at the start of every OpenFullViewAndSetSheet
    /// call, even when that sheet then turns out not to exist, and it is emptied by the
    /// project-change handler built in Awake.
    /// </summary>
    public static string lastSheetUUID = string.Empty; 

    [SerializeField]
    GestureSystem gestureSystem;
    [SerializeField]
    Area backToGallery;
	[SerializeField]
	Element positionOn3d;

	[SerializeField] 
	Element zoomIn, fitToScreen, zoomOut, title, next, prev;
    [SerializeField]
    ToggleButton toggleIssues;
    [SerializeField]
    Element progressFullView; 
	
    [SerializeField] 
    AddMarkerButton addMarker;
    
    [SerializeField]
    List<iGUIElement> toggleOnScreenShot; 

    [SerializeField] 
    LegacySheetView legacyView; 
    [SerializeField] 
    PDVFSheetView pdvfView; 
    
    [SerializeField]
    GUIGesturesHandler guiBlockers;

    [SerializeField]
    iGUIElement standartTopBars;
    [SerializeField]
    iGUIElement toolbar2;

    [SerializeField]
    MarkerFullscreenToolbar fullscreenToolbar;
    
    [SerializeField] 
    MarkerSnapshotPreview markerLargePreview;

    [SerializeField] 
    CreateSheetPortManager createSheetPortManager;
    [SerializeField]
    MarkupManager markups; 
    [SerializeField]
    SheetMarkers issuesSheilds;
    [SerializeField]
    Sheet2SceneButtons viewport2SceneButtons;
    [SerializeField]
    Element editMarkup;
    [SerializeField] 
    MyLayoutElement editMarkupLayoutElement;

    [SerializeField]
    Element progressContainer;

	/// <summary>
	/// Backing field for sheetDocument. The property setter calls RefreshAccess on every
	/// assignment, including null from Clear, so the positionOn3d and editMarkup buttons always
	/// follow the current document.
	/// </summary>
	ralveto.Project.Sheet _sheetDocument;
    public ralveto.Project.Sheet sheetDocument
    {
        get
        {
            return _sheetDocument;
        }
        private set
        {
            _sheetDocument = value;
            RefreshAccess();
        }
    }

    /// <summary>
    /// Either legacyView, pdvfView or null, and only ever changed through SetView. Most handlers
    /// return early while it is null.
    /// </summary>
    ISheetView currentSheetView = null;

    /// <summary>
    /// Cleared by a click on an issue shield and set back to true in every Update. Within the frame
    /// of a shield click, reopening the same sheet therefore skips MoveToPosition, so the sheet
    /// does not jump to the marker the user just clicked.
    /// </summary>
    bool moveSheetOnMarkerSelect = true;
    /// <summary>
    /// Indexes into gestureEnableFlags, with COUNT sizing the set. Each entry is phrased so that
    /// true means "gestures may run", and the combined state is passed to gestureSystem.SetActive.
    /// </summary>
    private enum eGestureEnableFlags
    {
        SelfVisible,
        SheetLoaded,
        NotNewIssue,
        NotSnapshotView,
        COUNT
    }
    FlagsAllTrue gestureEnableFlags;

    /// <summary>
    /// Indexes into standartTopBarVisibleFlags. Each entry is a mode that wants the standard top
    /// bars hidden, and the combined state drives standartTopBars.setEnabled.
    /// </summary>
    private enum eStandartTopBarVisibleFlags
    {
        NewIssue,
        FullScreen,
        Markers,
        CropViewPort,
        COUNT
    }
    FlagsAllFalse standartTopBarVisibleFlags;

    /// <summary>
    /// Same scheme as the top-bar flags, but for toolbar2 and without a Markers entry.
    /// </summary>
    private enum eToolbar2VisibleFlags
    {
        NewIssue,
        FullScreen,
        CropViewPort,
        COUNT
    }
    FlagsAllFalse toolbar2VisibleFlags;

    /// <summary>
    /// True from the moment a new sheet starts loading until whenSheetIsFullyLoaded runs.
    /// Positioning in 3D, issue creation, markup editing, pasted-texture editing and the sheet
    /// view's right margin are all skipped while it is set.
    /// </summary>
    bool _isLoadingSheet = false;
    bool isLoadingSheet
    {
        get
        {
            return _isLoadingSheet;
        }
        set
        {
            _isLoadingSheet = value;
        }
    }

    /// <summary>
    /// Resolved lazily from the singleton on first use and then cached.
    /// </summary>
    IssueTrackerScreen _issueTracker = null;
    IssueTrackerScreen issueTracker
    {
        get
        {
            if (_issueTracker == null)
            {
                _issueTracker = Singleton<IssueTrackerScreen>.Instance;
            }
            return _issueTracker;
        }
    }

    /// <summary>
    /// Resolved lazily from the singleton on first use and cached, like issueTracker.
    /// </summary>
    Markers2 _markers2 = null;
    Markers2 markers2
    {
        get
        {
            if (_markers2 == null)
            {
                _markers2 = Singleton<Markers2>.Instance;
            }
            return _markers2;
        }
    }

    /// <summary>
    /// Forwarded from the issue tracker, so the mode and marker state are shared with it rather
    /// than held here.
    /// </summary>
    public ToggleIssueModes issueModes
    {
        get
        {
            return issueTracker.issueModes;
        }
    }
    public GUIMarkers guiMarkers
    {
        get
        {
            return issueTracker.guiMarkers;
        }
    }
    bool _isInNewIssueState = false;
    /// <summary>
    /// Setting the same value returns at once. A real change writes the new-issue state into all
    /// three flag sets, with gestures getting the inverse, and refreshes the viewport buttons,
    /// which stay hidden while this is true.
    /// </summary>
    bool isInNewIssueState
    {
        get
        {
            return _isInNewIssueState;
        }
        set
        {
            if (_isInNewIssueState == value)
            {
                return;
            }
            _isInNewIssueState = value;
            standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.NewIssue, _isInNewIssueState);
            toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.NewIssue, _isInNewIssueState);
            gestureEnableFlags.Set((int)eGestureEnableFlags.NotNewIssue, !_isInNewIssueState);
            RefreshViewPortShieldsVisibility();
        }
    }

    /// <summary>
    /// Static and built only on the first Awake. Each Awake still subscribes it to
    /// OnProjectWasChanged, which clears lastSheetUUID so that a sheet from a previous project is
    /// not reopened.
    /// </summary>
    static Action<ralveto.Project> resetLastSheetOnProjectChange;
	protected override void Awake()
	{
		base.Awake();

        // Stays disabled until SetView finds that the loaded project has a viewer scene.
        positionOn3d.setEnabled(false);

		backToGallery.clickCallback += BackToGallery; 
		positionOn3d.clickCallback += PositionOn3d_clickCallback;
        zoomIn.clickCallback += ZoomInHandler;
        fitToScreen.clickCallback += FitHandler;
        zoomOut.clickCallback += ZoomOutHandler;

        // The fullscreen toolbar's zoom buttons share the same handlers, so zoom works the same in
        // both layouts.
        fullscreenToolbar.zoomIn.clickCallback += ZoomInHandler;
        fullscreenToolbar.fitToScreen.clickCallback += FitHandler;
        fullscreenToolbar.zoomOut.clickCallback += ZoomOutHandler;

        toggleIssues.clickCallback += HandleXIssuesToggleCallback;

        addMarker.onCreateMarker += StartMarkerCreation;

        Singleton<MarkerFilers>.Instance.OnSelectedSheetsChanged += HandleOnSelectedSheetsChanged; 

        if (resetLastSheetOnProjectChange == null)
        {
            resetLastSheetOnProjectChange = (proj) =>
            {
                lastSheetUUID = string.Empty;
            };
        }
        LoadedProject.OnProjectWasChanged += resetLastSheetOnProjectChange;

        issuesSheilds.OnMarkerClicked += issuesSheilds_OnMarkerClicked;

        editMarkup.clickCallback += HandleOnEditMarkup;
        
        // Closing fullscreen returns to the normal layout and also tells the issue tracker to
        // leave fullscreen.
        fullscreenToolbar.close.clickCallback += () =>
        {
            ShowNormalView(true);
        };
        {
            // Copies the super-top toolbar's gesture blockers into guiBlockers at runtime. A null
            // entry is logged and skipped instead of being added.
            var blockers = Singleton<SuperTopToolbar>.Instance.gestureBlockers;
            foreach (var blocker in blockers)
            {
                if (blocker != null)
                    guiBlockers.runtimeblockContainers.Add(blocker);
                else
                    Debug.LogError("one of supertop toolbar blockers is null");
            }
        }
        // Gesture flags start with the screen hidden and no sheet loaded, and with the
        // not-new-issue and not-snapshot conditions satisfied. ProcessStateChanging and the load
        // callbacks flip the first two later.
        gestureEnableFlags = new FlagsAllTrue((int)eGestureEnableFlags.COUNT);
        gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, false, false);
        gestureEnableFlags.Set((int)eGestureEnableFlags.SheetLoaded, false, false);
        gestureEnableFlags.Set((int)eGestureEnableFlags.NotNewIssue, true, false);
        gestureEnableFlags.Set((int)eGestureEnableFlags.NotSnapshotView, true, false);
        // The combined gesture state turns the whole gesture system on or off.
        gestureEnableFlags.OnStateChanged += (state) =>
        {
            gestureSystem.SetActive(state);
        };
        
        // Every toolbar2 condition starts as false, meaning no mode is asking to hide it.
        toolbar2VisibleFlags = new FlagsAllFalse((int)eToolbar2VisibleFlags.COUNT);
        toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.NewIssue, false, false);
        toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.FullScreen, false, false);
        toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.CropViewPort, false, false);
        toolbar2VisibleFlags.OnStateChanged += (state) =>
        {
            toolbar2.setEnabled(state);
        };

        // Every top-bar condition starts as false, for the same reason as toolbar2.
        standartTopBarVisibleFlags = new FlagsAllFalse((int)eStandartTopBarVisibleFlags.COUNT);
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.NewIssue, false, false);
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.FullScreen, false, false);
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.Markers, false, false);
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.CropViewPort, false, false);
        standartTopBarVisibleFlags.OnStateChanged += (state) => 
        {
            standartTopBars.setEnabled(state);
        };

        markerLargePreview.doubleClick += HandleMarkerPreviewDoubleClick;
        {
            // The snapshot preview gets both the issue tracker's blocker and this screen's
            // blockers, so input over either area does not reach the preview.
            List<GUIGesturesHandler> blockers = new List<GUIGesturesHandler>();
            blockers.Add(issueTracker.guiGestureBlocker);
            blockers.Add(guiBlockers);
            markerLargePreview.SetGuiBliockers(blockers);
        }
        // Both views report back to this screen as their markup container, which is how
        // OnSheetPositionUpdated gets called when they pan or zoom.
        pdvfView.SetMarkupContainer(this);
        legacyView.SetMarkupContainer(this);

        // Project-wide document events; their handlers ignore them while the screen is minimized
        // or no sheet is open.
        var projMan = Singleton<ProjectManager>.Instance;
        projMan.Prj4_RemovedDocuments += HandleRemovedSheets;
        projMan.Prj4_ChangedDocuments += HandleChangedDocuments;

        guiMarkers.OnSelectedMarkerPropsChanged += OnSelectedMarkerPropsChanged; 
        
        prev.clickCallback += OpenPrevSheet;
        next.clickCallback += OpenNextSheet;

        markers2.OnMarkerChanged += markers2_OnMarkerChanged;
        // A permissions change or a project change can change whether the overlay and edit buttons
        // are allowed, so both refresh access.
        markers2.OnPermissionsChanged += RefreshAccess;
        markers2.OnLoadedProjectChanged += (ralveto.Project p) =>
        {
            RefreshAccess();
        };
    }

    /// <summary>
    /// Enters viewport-cropping mode, where the user marks the part of the sheet that matches the
    /// 3D scene. It needs a loaded sheet and an active view.
    /// </summary>
    void PositionOn3d_clickCallback()
    {
        if (isLoadingSheet)
            return;
        if (sheetDocument == null)
            return;

        // During cropping, gestures go only to the sheet view, the port manager and the screen's
        // blockers; the issue shields and the tracker blocker are left out until
        // RestoreFromCropPortMode rebuilds the list.
        gestureSystem.Refresh(new List<IGestureHandler>() { currentSheetView, createSheetPortManager, guiBlockers });

        Vector2 sheetSize = currentSheetView.SheetExtents;
        List<Rect> viewPortsUV = new List<Rect>();
        // Collects a UV rect for each viewport already defined on the sheet, so the existing ports
        // show in the crop editor.
        if (sheetDocument.sheet != null && sheetDocument.sheet.viewPorts != null && sheetDocument.sheet.viewPorts.Count > 0)
        {
            var sheetPorts = sheetDocument.sheet.viewPorts;
            for(int i = 0; i < sheetPorts.Count; ++i)
            {
                viewPortsUV.Add(SheetsHelper.GetPortRect(sheetDocument.sheet, sheetPorts[i]));
            }
        }
        Rect imageUV;
        // The PDF view can report its visible UV rect directly. The legacy view's rect is worked
        // out below from its centre and zoom.
        if (object.ReferenceEquals(currentSheetView, pdvfView))
        {
            imageUV = pdvfView.GetCurrentViewUV();
        }
        else
        {
            // Here v.x and v.y are the view centre and v.z the zoom. For example, centre (0.5,
            // 0.5), zoom 2, a 16:9 screen and a sheet twice as wide as tall give w = 0.5, h = 0.5
            // × 1.778 × 0.5 ≈ 0.444, x = 0.25 and y = 0.5 − 0.222 ≈ 0.278, with y flipped.
            Vector3 v = legacyView.GetSheetParams();
            float w = 1f / v.z;
            float h = w * ((float)aux.UnityHelpers.NativeScreenWidth / (float)aux.UnityHelpers.NativeScreenHeight) * (sheetSize.y / sheetSize.x);
            float x = v.x - w * 0.5f;
            float y = (1f - v.y) - h * 0.5f;
            imageUV = new Rect(x, y, w, h);
        }
        // Shrinks the starting crop to 60% of the visible area, keeping it centred. The rect from
        // the example becomes x = 0.35, y ≈ 0.367, w = 0.3, h ≈ 0.267.
        float portSceneScale = 0.6f;

        imageUV.position += 0.5f * (1f - portSceneScale) * imageUV.size;
        imageUV.size *= portSceneScale;

        // Hides both toolbars while cropping; RestoreFromCropPortMode clears these flags again.
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.CropViewPort, true);
        toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.CropViewPort, true);
        // Only the legacy view lets the crop markups be moved.
        bool movable = currentSheetView.IsPDVF() == false;
        createSheetPortManager.ShowMarkups(imageUV, viewPortsUV, sheetSize, movable, currentSheetView.GetDocumentRect(), currentSheetView.GetPointsWidth(), false, false);
        createSheetPortManager.Show(
            (portsUV) =>
            {
                CreateSheetPortManager_OnDone(portsUV, sheetSize);
            },
            () =>
            {
                CreateSheetPortManager_OnCancel();
            },
            () =>
            {
                CreateSheetPortManager_OnRemoveAllPorts();
            }
        );

        RefreshViewPortShieldsVisibility();
        // Keeps the super-top toolbar hidden for the whole flow. Cancel, remove-all and a failed
        // scene load reset this; a successful placement leaves it set when the state switches to
        // SECTION_CUT.
        Singleton<SuperTopToolbar>.Instance.forceHideOnPositionSheetIn3D = true;
    }

    /// <summary>
    /// Leaves crop mode first, then makes sure the 3D scene is loaded before placing the sheet at
    /// the chosen ports and switching to the section-cut screen.
    /// </summary>
    void CreateSheetPortManager_OnDone(Rect portsUV, Vector2 sheetSize)
    {
        RestoreFromCropPortMode();

        var callback = new Action<bool>((isLoaded) =>
        {
            if (isLoaded)
            {
                SceneBuilder2.Instance.DisableSectionClipping(false);
                Singleton<SectionCut>.Instance.PlaceThisSheetIn3D(sheetDocument, sheetSize, portsUV);
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SECTION_CUT;
            }
            else
            {
                Singleton<SuperTopToolbar>.Instance.forceHideOnPositionSheetIn3D = false;
            }
        });

        SceneScreen.LoadTheSceneIfNotLoaded(callback);
    }

    void CreateSheetPortManager_OnCancel()
    {
        RestoreFromCropPortMode();
        Singleton<SuperTopToolbar>.Instance.forceHideOnPositionSheetIn3D = false;
    }

    /// <summary>
    /// Empties the sheet's viewport list, stores it back through UpdateSSheet and rebuilds the
    /// open-in-3D buttons, which then have no ports to show.
    /// </summary>
    void CreateSheetPortManager_OnRemoveAllPorts()
    {
        RestoreFromCropPortMode();
        Singleton<SuperTopToolbar>.Instance.forceHideOnPositionSheetIn3D = false;

        if (sheetDocument != null && sheetDocument.sheet != null && sheetDocument.sheet.viewPorts != null)
        {
            sheetDocument.sheet.viewPorts = new List<vim.SViewPort>();
            sheetDocument.UpdateSSheet(sheetDocument.sheet);
            viewport2SceneButtons.CreateOpenSheetBtns(sheetDocument, currentSheetView);
        }
    }

    /// <summary>
    /// Undoes crop mode only if the port manager is still open, so it is safe to call at any time.
    /// The viewport buttons are refreshed in every case.
    /// </summary>
    void RestoreFromCropPortMode()
    {
        if (createSheetPortManager.Visible)
        {
            RefreshGestureSystem();
            createSheetPortManager.Close();
            standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.CropViewPort, false);
            toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.CropViewPort, false);
        }

        RefreshViewPortShieldsVisibility();
    }

    /// <summary>
    /// Without a view, the gesture system gets an empty handler list. Otherwise it gets the sheet
    /// view, the issue shields and both blocker sets.
    /// </summary>
    void RefreshGestureSystem()
    {
        if (currentSheetView == null)
            gestureSystem.Refresh(new List<IGestureHandler>());
        else
            gestureSystem.Refresh(new List<IGestureHandler> { currentSheetView, issuesSheilds, issueTracker.guiGestureBlocker, guiBlockers });
    }

    void markers2_OnMarkerChanged(MarkerComponent arg1, vim.Marker.Field arg2)
    {
        if (((int)arg2 | (int)vim.Marker.Field.nonclosedFilesCount) != 0)
        {
            RefreshToggleIssuesButton(sheetDocument);
        }
    }


    /// <summary>
    /// Moves to the gallery's previous file with the sheet filter forced on, and keeps the issue
    /// tracker open if it is open now. With no current sheet or no previous file, nothing happens.
    /// </summary>
    void OpenPrevSheet()
	{
		if (sheetDocument == null)
			return;

		DocumentFile f = Singleton<DocumentsGallery>.Instance.FindPreviousFile(sheetDocument);
		if (f == null)
			return;

		OpenFullViewAndSetSheet(f.document.UUID, true, issueTracker.Visible);
    }

    void OpenNextSheet()
	{
        if (sheetDocument == null)
            return;

        DocumentFile f = Singleton<DocumentsGallery>.Instance.FindNextFile(sheetDocument);
		if (f == null)
			return;

        OpenFullViewAndSetSheet(f.document.UUID, true, issueTracker.Visible);
    }

	/// <summary>
	/// Makes prev/next passive when the gallery has no neighbouring file in that direction. Both
	/// are passive when no sheet is open.
	/// </summary>
	public void RefreshNextPrevState()
	{
        if (sheetDocument == null)
		{
			prev.Passive = true;
			next.Passive = true;
			return;
		}

		prev.Passive = (Singleton<DocumentsGallery>.Instance.FindPreviousFile(sheetDocument) == null);
		next.Passive = (Singleton<DocumentsGallery>.Instance.FindNextFile(sheetDocument) == null);
	}


    /// <summary>
    /// Only the change entry for the open sheet matters. A Body change forces a full reload of the
    /// sheet; a Path-only change just updates the title.
    /// </summary>
    void HandleChangedDocuments(List<ralveto.Project.DocumentChange> docChanges)
    {
		if (Minimized || docChanges == null || sheetDocument == null)
			return;

		int index = docChanges.FindIndex( d => d.doc.UUID == sheetDocument.UUID);
		if (index < 0)
            return;

		var changes = docChanges[index];
		if ((changes.fields & ralveto.Project.DocumentChange.Field.Body) != 0)
		{
			// Captured before sheetDocument is cleared, because SelectedOnlyThisSheetFilter
			// returns false for a null sheet.
			bool filter = issueTracker.Visible && SelectedOnlyThisSheetFilter(sheetDocument);

            // Setting the document to null makes OpenFullViewAndSetSheet see a different document,
            // so it takes the full reload path instead of reusing the current view.
            sheetDocument = null;
			OpenFullViewAndSetSheet(changes.doc.UUID, filter, issueTracker.Visible);
		}
		else if ((changes.fields & ralveto.Project.DocumentChange.Field.Path) != 0)
		{
			title.Title = aux.DocumentHelper.GetFullName(sheetDocument);
		}
    }


    /// <summary>
    /// Reports whether the marker snapshot preview is showing, rather than anything about the sheet
    /// texture.
    /// </summary>
    public bool HasTexture()
    {
        return markerLargePreview.Visible;
    }

    /// <summary>
    /// If the open sheet was removed, any open issue-markup editor is force-closed before going
    /// back to the gallery, so it is not left editing a sheet that no longer exists.
    /// </summary>
    void HandleRemovedSheets(List<ralveto.Project.IDocument> docChanges)
    {
        if (Minimized || docChanges == null || sheetDocument == null)
            return;

        int index = docChanges.FindIndex(d => d.UUID == sheetDocument.UUID);
        if (index >= 0)
        {
            if (Singleton<GUICreateIssueMarkup>.Instance.Visible)
            {
                Singleton<GUICreateIssueMarkup>.Instance.ForceClose();
            }
            BackToGallery();
        }
    }

    /// <summary>
    /// Selecting through a shield turns off recentring for this frame; see moveSheetOnMarkerSelect.
    /// </summary>
    void issuesSheilds_OnMarkerClicked(MarkerComponent comp, Vector2 pos)
    {
        moveSheetOnMarkerSelect = false;
        guiMarkers.SelectMarker(comp);            
    }

    /// <summary>
    /// Pushes the view's current document rect to every overlay, so that markups, the crop editor,
    /// shields and viewport buttons follow pans and zooms. Markups and the crop editor are updated
    /// only while they are visible.
    /// </summary>
    public void OnSheetPositionUpdated()
    {
        if (!Minimized && currentSheetView != null)
        {
            Rect imageUV = currentSheetView.GetDocumentRect();

            if (markups.Visible)
                markups.SetImageRect(imageUV);

            if (createSheetPortManager.Visible)
                createSheetPortManager.SetImageRect(imageUV);

            issuesSheilds.SetImageRect(imageUV);
            viewport2SceneButtons.SetImageRect(imageUV);
        }
    }


    void Update()
    {
        moveSheetOnMarkerSelect = true;
    }

    public bool IsFullscreen 
    {
        get
        {
            return fullscreenToolbar.Visible;
        }
    }

    /// <summary>
    /// A double-click on the snapshot preview toggles fullscreen. Entering fullscreen is refused
    /// when the click lands on the marker panels strip on the right: with 2 panels and a UI width
    /// of 1920, clicks with x above 1920 − 512 = 1408 are ignored.
    /// </summary>
    void HandleMarkerPreviewDoubleClick(Vector2 mousePos)
    {
        if (markerLargePreview.Visible)
        {
            if (fullscreenToolbar.Visible)
            {
                Debug.LogError("doubleckick");
                ShowNormalView(true);
            }
            else
            {
                int width = guiMarkers.VisiblePanelsCount();
                if (mousePos.x > UnityHelpers.ui3ScreenWidth - width * 256f)
                    return;
                ShowFullScreenView(true);
            }
        }
    }


    /// <summary>
    /// Message, modal and progress screens appear over this one, so they neither minimize it nor
    /// change any state here.
    /// </summary>
    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        if ((to == ScreensEnum.MEASSAGE_BOX) || (to == ScreensEnum.MODAL_BOX) || (to == ScreensEnum.PROGRESS_SCREEN))
            return;

        bool oldState = Minimized;

        Minimized = (to != ScreensEnum.SHEET_FULLVIEW_SCREEN);
        
        if (oldState != Minimized)
        {
            // Leaving the screen drops the loaded sheet, closes the issue tracker and the snapshot
            // preview, and clears the cursor.
            if (Minimized)
            {
                Clear();
                CloseIssueTracker();
                CloseSnapshotMarkups();

                CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
            }
            else
            {
                // On return, the last sheet is reopened only when nothing is loaded or loading.
                // The marker panels open only when the user comes back from the attachments
                // gallery.
                if (isLoadingSheet == false 
                    && currentSheetView == null 
                    && !string.IsNullOrEmpty(lastSheetUUID)
                    )
                {
                    Debug.LogWarning("open last sheet: "+ lastSheetUUID);
                    bool withMarkers = (from == ScreensEnum.ATTACHMENTS_GALLERY_SCREEN);
                    OpenFullViewAndSetSheet(lastSheetUUID, false, withMarkers);
                }
            }
        }

        // The SelfVisible gesture flag follows Minimized on every state change, not only on real
        // transitions.
        gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, !Minimized, false);
    }

	void RefreshAccess()
	{
        RefreshCreateOverlayAccess();
        RefreshEditMarkupAccessability(); 
    }

    /// <summary>
    /// Resets the screen to having no sheet. The view is detached first, so that the following
    /// steps see currentSheetView as null.
    /// </summary>
    void Clear()
    {
        SetView(null);
        
        gestureEnableFlags.Set((int)eGestureEnableFlags.SheetLoaded, false, false);

        issuesSheilds.Clear();
        viewport2SceneButtons.Clear();
        sheetDocument = null;

        ClearMarkups();
        RestoreFromCropPortMode();
    }

    /// <summary>
    /// Opens the sheet without moving it and starts issue creation from the external marker once
    /// the sheet has loaded.
    /// </summary>
    public void CreateIssueFromExternalMarker(string sheetUUID, vim.SMarker smarker)
    {
        Action onLoaded = () =>
        {
            CreateNewIssue(smarker);
        };
        OpenFullViewAndSetSheet(sheetUUID, null, Vector2.zero, false, false, onLoaded);
    }

    public void OpenFullViewAndSetSheet(string sheetUUID, bool forceFilter)
	{
		OpenFullViewAndSetSheet(sheetUUID, forceFilter, false);
	}

    public void OpenFullViewAndSetSheet(string sheetUUID, bool forceFilter, bool showIssueTracker)
	{
        OpenFullViewAndSetSheet(sheetUUID, null, Vector2.zero, forceFilter, showIssueTracker);
	}

    /// <summary>
    /// Loads or reuses a sheet and applies the options. A different document, or no active view,
    /// means a full reload: the content is requested, then the matching view is set up. The same
    /// document with a view just moves to pos, unless a shield click happened this frame, and
    /// finishes at once. A pos of Vector2.zero means "no position". whenSheetLoadedArg runs at the
    /// end of whenSheetIsFullyLoaded.
    /// </summary>
    public void OpenFullViewAndSetSheet(string sheetUUID, vim.Marker marker, Vector2 pos, bool forceFilter = false, bool showIssueTracker = false, Action whenSheetLoadedArg = null)
    {
        lastSheetUUID = sheetUUID;
        // Links the issue tracker to this screen before any early return.
        issueTracker.LinkHandler(this);

        var project = LoadedProject.Instance;
        if (project == null)
            return;
        
        ralveto.Project.Sheet doc = project.Prj4_GetSheet(sheetUUID);
        // True when a full reload is needed: the document differs from the current one, or no view
        // is active.
        bool is3DScreenWasVisible = (doc != sheetDocument || currentSheetView == null);
        if (is3DScreenWasVisible)
        {
            Clear();
        }
        
        sheetDocument = doc;
        RestoreFromCropPortMode();

        if (sheetDocument != null)
        {
			title.Title = aux.DocumentHelper.GetFullName(sheetDocument);
            ClearSelectedMarkerIfItsNotOnTheSheet(sheetDocument);
            if (forceFilter)
            {
                Singleton<MarkerFilers>.Instance.SetSheetFilter(sheetDocument);
            }
            RefreshNextPrevState();
            
			isLoadingSheet = true;
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEET_FULLVIEW_SCREEN;
            progressContainer.setEnabled(true);

            // Common finish for every successful path. It ends loading, leaves new-issue state,
            // opens or closes the marker panels as asked, builds the shields and viewport buttons
            // for the sheet, and refreshes markups before the caller's callback.
            Action whenSheetIsFullyLoaded = () =>
            {
                isLoadingSheet = false;
                isInNewIssueState = false;
                
                progressContainer.setEnabled(false);

                ToggleMarkersMode(showIssueTracker);
                
                issuesSheilds.Init(sheetDocument);
                viewport2SceneButtons.CreateOpenSheetBtns(sheetDocument, currentSheetView);
                fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
                RefreshMarkups();

                if (whenSheetLoadedArg != null)
                    whenSheetLoadedArg();
            };

            if (is3DScreenWasVisible)
            {
                // The marker's view scale is used only when a position was given as well.
                // Otherwise the legacy view starts at scale 1.
                bool useView = pos != Vector2.zero;
                float scale = 1f;
                if (useView && marker != null)
                {
                    scale = (marker.sheet == null) ? 1f : marker.sheet.ViewScale;
                }

				Action<string> setSheet = null;
				// Legacy sheets are set up synchronously from tiles. Other body types go through
				// an asynchronous PDF load with the document's page number and rotation.
				if (sheetDocument.BodyType == ralveto.Project.Sheet.BodyTypeEnum.Legacy)
				{
                    setSheet = (sheetPath) =>
                    {
                        SetView(legacyView);
                        legacyView.Refresh(sheetPath, new MySheetTiles(sheetDocument), pos, scale);
                        whenSheetIsFullyLoaded();
                    };
				}
				else
				{
                    setSheet = (sheetPath) =>
                    {
                        // Captured so that a late PDF callback can tell whether the user has
                        // switched to another sheet in the meantime.
                        string loadingSheetUUID2 = sheetUUID; 
                        Action<bool> whenPDFLoaded = (success) =>
                        {
                            if (sheetDocument == null)
                            {
                                Debug.LogWarning("sheet loaded too late 2");
                                return;
                            }
                            if (loadingSheetUUID2 != sheetDocument.UUID)
                            {
                                Debug.LogWarning("sheet loaded too late 2");
                                // Sheet changed to another sheet before PDF done - ignore updates                            
                                return;
                            }

                            if (success)
                            {
                                // The view is set before whenSheetIsFullyLoaded so that the
                                // shields and viewport buttons bind to the PDF view. Fitting and
                                // moving happen after it.
                                SetView(pdvfView);

                                whenSheetIsFullyLoaded();

                                pdvfView.FitToScreen(GetFitRect());
                                if (useView)
                                {
                                    pdvfView.MoveToPositionNow(pos);
                                }
                            }
                            else
                            {
                                // A failed PDF load turns gestures off, goes back to the gallery,
                                // clears the PDF view and reports a document-open error.
                                gestureEnableFlags.Set((int)eGestureEnableFlags.SheetLoaded, false, false);

                                BackToGallery();
                                pdvfView.Clear();
                                Trace.Error(UserText.ErrorOnDocumentOpen); 
                            }
                        };
                        int page = sheetDocument.PageNumber;
                        pdvfView.Refresh(sheetPath, page, 1f, Vector2.zero, sheetDocument.Rotation, whenPDFLoaded);
                    };
				}

                string loadingSheetUUID = sheetUUID; // Guard for async changes
                Action<ResultInfo, string> whenSheetSaveLoaded = (res, sheetPath) =>
                {
                    if (sheetDocument == null)
                    {
                        Debug.LogWarning("sheet loaded too late");
                        return;
                    }
                    if (loadingSheetUUID != sheetDocument.UUID)
                    {
                        Debug.LogWarning("sheet loaded too late");
                        // Sheet changed to another sheet before content done - ignore updates                            
                        return;
                    }
                    // Success needs both a Success result and a non-empty local path. SheetLoaded
                    // is set after setSheet returns, which for PDF sheets is before whenPDFLoaded
                    // runs; that callback's failure branch sets the flag back to false.
                    if ((res.res == amazon.lib.Result.Success) && !String.IsNullOrEmpty(sheetPath))
                    {
                        setSheet(sheetPath);
                        gestureEnableFlags.Set((int)eGestureEnableFlags.SheetLoaded, true, false);
                    }
                    else
                    {
                        progressContainer.setEnabled(false);
                        // When the issue tracker was asked for and a marker is selected, a failed
                        // load opens that marker's markup in 3D instead of going back to the
                        // gallery. The error is reported in both cases.
                        if (showIssueTracker && guiMarkers.selectedVimMarker != null)
                        {
                            markers2.OpenMarkupIn3D(guiMarkers.selectedMarker.markerComponent);
                        }
                        else
                        {
                            gestureEnableFlags.Set((int)eGestureEnableFlags.SheetLoaded, false, false);

                            BackToGallery();
                        }
                        Trace.Error(UserText.ErrorOnDocumentOpen);
                    }
                };

				amazon.lib.RevisionControl.Prj4_RequestContent(sheetDocument.Body, ralveto.Project.ContentSubtype.Original, whenSheetSaveLoaded);
            }
            else
            {
                // Reuse path: no content request is made, and the sheet only moves when a position
                // was given and no shield click happened this frame.
                if (moveSheetOnMarkerSelect && pos != Vector2.zero)
                {
                    currentSheetView.MoveToPosition(pos);
                }

                whenSheetIsFullyLoaded();
            }
        }
        else
        {
            // An unknown UUID clears the screen and returns to the gallery.
            Debug.LogWarning("Can't find sheet with guid: " + sheetUUID);
            Clear();
            BackToGallery();
        }

        // These run on every path, including a load that is still pending, so the navigation
        // buttons, issue title, edit button and margins match the new document at once.
        RefreshNextPrevState();
        fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
        RefreshEditMarkupVisibility();
        RefreshLayout();
    }

    /// <summary>
    /// Height kept clear at the top for fitting. Fullscreen reserves 48. Otherwise the base is 33,
    /// plus 48 for each enabled bar, so with both bars shown it is 33 + 48 + 48 = 129.
    /// </summary>
    float topBorder
    {
        get
        {
            if (IsFullscreen)
            {
                return 48f;
            }
            else
            {
                float topBorderTmp = 33f;
                if (standartTopBars.enabled)
                    topBorderTmp += 48f;
                if (toolbar2.enabled)
                    topBorderTmp += 48f;
                return topBorderTmp;
            }
        }
    }

    /// <summary>
    /// The fit area is the full UI width below topBorder. With a UI height of 1080 and both bars
    /// shown, that is y = 129 and a height of 951.
    /// </summary>
    public Rect GetFitRect()
    {
        return new Rect(0f, topBorder, UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight - topBorder);
    }

    /// <summary>
    /// Swaps the active view. The old view loses its double-click handler and is cleared and
    /// hidden. The new view's handler is removed before it is added, so passing the same view again
    /// does not subscribe it twice. Gestures, viewport buttons and the 3D position button are then
    /// rebuilt for the new view.
    /// </summary>
    void SetView(ISheetView view)
    {
        if (currentSheetView != null)
        {
            if (currentSheetView != view)
            {
                currentSheetView.OnDoubleClick -= HandleDoubleClick;
                currentSheetView.Clear();
                currentSheetView.Visible = false;
                currentSheetView = null;
            }
        }

        currentSheetView = view;

        if (currentSheetView != null)
        {
            currentSheetView.OnDoubleClick -= HandleDoubleClick;
            currentSheetView.OnDoubleClick += HandleDoubleClick;
            currentSheetView.Visible = true;
        }

        RefreshGestureSystem();
        RefreshViewPortShieldsVisibility();
        {
            var proj = LoadedProject.Instance;

            positionOn3d.setEnabled(proj != null && proj.Prj4_IsExistViewerScene());
        }
        

    }

	/// <summary>
	/// The position-in-3D button is usable only with a loaded project, change operations allowed,
	/// an open sheet and the overlay right on that sheet.
	/// </summary>
	void RefreshCreateOverlayAccess()
	{
        bool visible = (LoadedProject.Instance != null) && !LoadedProject.AllChangeOperationsDisabled() && (sheetDocument != null)
            && DocumentsGallery.HasActionRights(sheetDocument, DocumentsGallery.eSheetActions.OVERLAY);

		positionOn3d.Passive = !(visible);
	}

    
	/// <summary>
	/// Decides what shows over the sheet for the selected marker. In markup mode with the tracker
	/// open, a marker without a snapshot gets its markups drawn over the sheet, while a marker with
	/// a snapshot gets them in the large preview instead. In any other case both are cleared.
	/// Shields are shown only in 2D mode with the tracker open.
	/// </summary>
	void RefreshMarkups()
	{
		if (currentSheetView == null)
		{
			ClearMarkups();
			return;
		}

		vim.Marker  marker = guiMarkers.selectedVimMarker;
        var vimMarkups = issueTracker.selectedMarkups;
		if (issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.ModeMarkup && marker != null)
		{            
			if (marker.snapshot == null)
			{
                // Markups are aligned to the document only on the legacy view.
                bool aligned = currentSheetView.IsPDVF() == false;
                markups.ShowMarkups(vimMarkups, aligned, currentSheetView.GetDocumentRect(), currentSheetView.GetPointsWidth(), false, false, false);
                markups.Visible = true;

                CloseSnapshotMarkups();
			}
			else
			{
                ShowMarkupOnSnapshot(marker, vimMarkups);

                markups.Clear();
                markups.Visible = false;
            }
		}
		else
		{
			ClearMarkups();
		}

        RefreshViewPortShieldsVisibility(); 
        ToggleIssuesSheilds(issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.Mode2D);

        RefreshEditMarkupVisibility();
    }

    /// <summary>
    /// Hides and clears the sheet markups and also closes the snapshot preview.
    /// </summary>
    void ClearMarkups()
    {
        markups.Visible = false;
        markups.Clear();

        CloseSnapshotMarkups();
    }

    /// <summary>
    /// The open-in-3D buttons are shown only when a viewer scene exists, no issue is being created,
    /// cropping is off, and the tracker is either closed or not in markup mode. With no view the
    /// current visibility is left as it is.
    /// </summary>
    void RefreshViewPortShieldsVisibility()
    {
        if (currentSheetView == null)
            return;

        var proj = LoadedProject.Instance;
        bool isViterSceneExists = (proj != null && proj.Prj4_IsExistViewerScene());
        bool markupsVisible = (issueModes.current == ToggleIssueModes.Mode.ModeMarkup);
        bool cropViewPortVisible = createSheetPortManager.Visible;


        viewport2SceneButtons.Visible = (!issueTracker.Visible || !markupsVisible)
            && isViterSceneExists
            && !isInNewIssueState
            && !cropViewPortVisible
            ;
        if (viewport2SceneButtons.Visible)
            viewport2SceneButtons.SetImageRect(currentSheetView.GetDocumentRect());
    }

    /// <summary>
    /// Zoom buttons act on the snapshot preview while it is open, and on the sheet otherwise.
    /// FitHandler below follows the same rule.
    /// </summary>
    public void ZoomInHandler()
    {
        if (currentSheetView == null)
            return;

        if (markerLargePreview.Visible)
            markerLargePreview.ZoomIn();
        else
            currentSheetView.ZoomIn();
    }

    public void ZoomOutHandler()
    {
        if (currentSheetView == null)
            return;

        if (markerLargePreview.Visible)
            markerLargePreview.ZoomOut();
        else
            currentSheetView.ZoomOut();
    }

    public void FitHandler()
    {
        if (currentSheetView == null)
            return;

        if (markerLargePreview.Visible)
            markerLargePreview.FitToScreen(GetFitRect());
        else
            currentSheetView.FitToScreen(GetFitRect());
    }

    
    
    /// <summary>
    /// Opens the marker panels in markup mode, then replays the current selection so its markups or
    /// snapshot are shown.
    /// </summary>
    public void HandleIssueTrackerBtn()
    {
        Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
        ToggleMarkersMode(true);
        HandleSelectedMarkerChanged(guiMarkers.selectedMarker);
       
    }
    public void CloseIssueTracker()
    {
        ShowNormalView(false);
        ToggleMarkersMode(false);
    }

    /// <summary>
    /// Opening or closing the marker panels touches several pieces of state in order: the top-bar
    /// flag, the tracker itself, margins and the issues toggle. Closing also removes all markups
    /// and the snapshot preview. Shields, viewport buttons and the edit button are refreshed after
    /// the tracker's state has changed, because they read it.
    /// </summary>
    void ToggleMarkersMode(bool enable)
    {
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.Markers, enable);
        
        ToggleIssueTracker(enable);
        RefreshLayout();

        RefreshToggleIssuesButton(sheetDocument);

        if (!enable)
        {
            markups.Clear();
            markups.Visible = false;
            CloseSnapshotMarkups();
        }

        ToggleIssuesSheilds(enable && issueModes.current == ToggleIssueModes.Mode.Mode2D);
        RefreshViewPortShieldsVisibility();
        RefreshEditMarkupVisibility();
    }

    /// <summary>
    /// When shown with a view present, the shields get the current document rect at once, since
    /// they may have missed pans made while hidden.
    /// </summary>
    void ToggleIssuesSheilds(bool visible)
    {
        issuesSheilds.Visible = visible;
        if (visible && currentSheetView != null)
        {
            Rect imageUV = currentSheetView.GetDocumentRect();
            issuesSheilds.SetImageRect(imageUV);
        }
    }

    void ToggleIssueTracker(bool enable)
    {
        if (enable)
        {
            issueTracker.Open(this);
        }
        else
        {
            issueTracker.ActualClose(this);
        }
    }

    public void ShowFullScreenView(bool withIssueTracker)
    {
        ToggleFullscreen(true, withIssueTracker);
    }
    public void ShowNormalView(bool withIssueTracker)
    {
        ToggleFullscreen(false, withIssueTracker);
    }

    /// <summary>
    /// Shows or hides the fullscreen toolbar, writes fullscreen into both toolbar flag sets and
    /// recalculates margins. The issue tracker follows only when withIssueTracker is true.
    /// </summary>
    void ToggleFullscreen(bool fullscreen, bool withIssueTracker)
    {
        fullscreenToolbar.Visible = fullscreen;
        if (withIssueTracker)
        {
            issueTracker.ToggleFullScreen(fullscreen);
        }

        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.FullScreen, fullscreen);
        toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.FullScreen, fullscreen);

        RefreshLayout();
    }

    /// <summary>
    /// While subscribed, any change in the number of open marker panels recalculates the right
    /// margin.
    /// </summary>
    public void SubscribeForIssueTracker()
    {
        guiMarkers.OnOpenedPanelsCountChanged += RefreshLayout;
        RefreshEditMarkupAccessability();
    }
    public void UnsubscribeFromIssueTracker()
    {
        guiMarkers.OnOpenedPanelsCountChanged -= RefreshLayout;
    }

    /// <summary>
    /// If the selected marker does not appear on this sheet, the mode switches to 2D and the
    /// selection is cleared, so no marker from another sheet stays selected here.
    /// </summary>
    void ClearSelectedMarkerIfItsNotOnTheSheet(ralveto.Project.Sheet sheetDoc)
    {
        MarkerElement2 markerEl = guiMarkers.selectedMarker;
        if (markerEl != null)
        {
            var markerSheets = markers2.GetMarkerSheets(markerEl.markerComponent);
            var sheetUUID = sheetDoc.UUID;
            bool exists = markerSheets.Exists(s => s.UUID == sheetUUID);
            if (exists == false)
            {
                issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
                guiMarkers.ClearSelectedMarker();
            }
        }
    }

    /// <summary>
    /// State 0 means the button is off; RefreshToggleIssuesButton sets 1 only when the tracker is
    /// open and the filter is exactly this sheet. Turning on opens the tracker in 2D if needed and
    /// narrows the filter to this sheet. Turning off resets the filter only if it is exactly this
    /// sheet, then closes the panels.
    /// </summary>
    void HandleXIssuesToggleCallback()
    {
        if (sheetDocument == null)
            return;

        if (toggleIssues.CurrentState == 0)
        {
            if (!issueTracker.Visible)
            {
                Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode2D);
                ToggleMarkersMode(true);
            }
            if (SelectedOnlyThisSheetFilter(sheetDocument) == false)
            { 
                Singleton<MarkerFilers>.Instance.SetSheetFilter(sheetDocument);
            }            
            ClearSelectedMarkerIfItsNotOnTheSheet(sheetDocument);
        }
        else
        {
            if (SelectedOnlyThisSheetFilter(sheetDocument))
            {
                Singleton<MarkerFilers>.Instance.ResetSheetFilter();
            }

            ToggleMarkersMode(false);
        }

        RefreshToggleIssuesButton(sheetDocument);
    }

    /// <summary>
    /// The edit button is hidden unless a marker is selected, the tracker is open, markup mode is
    /// active and markers are enabled. Hiding both drops the button from layout and disables it;
    /// showing only puts it back in layout and does not enable the element here.
    /// </summary>
    void RefreshEditMarkupVisibility()
    {
        bool hideEdit = guiMarkers.selectedMarker == null ||
                        !issueTracker.Visible ||
                        issueModes.current != ToggleIssueModes.Mode.ModeMarkup ||
                        !markers2.IsMarkersEnabled();

        editMarkupLayoutElement.IgnoreLayout = hideEdit;
        if (editMarkupLayoutElement.IgnoreLayout)
        {
            editMarkupLayoutElement.element.setEnabled(false);
        }
    }



    void StartMarkerCreation()
    {
        CreateNewIssue(null);        
    }

    public void HandleOnCreateNewIssue()
    {
        CreateNewIssue(null);
    }

    /// <summary>
    /// Hides the tracker while the markup editor is open and remembers whether it was open. On
    /// create, the position picked on the sheet becomes the marker's view centre and sheet
    /// position. If the sheet has viewport data and the point falls in a port, the marker also gets
    /// a port id, port UV and a 3D position and direction. The tracker then reopens in markup mode
    /// to finish creation. Cancel reopens the tracker only if it was open before.
    /// </summary>
    void CreateNewIssue(vim.SMarker externalSMarker = null)
    {
        // Ignored while a sheet is still loading.
        if (isLoadingSheet)
            return;
        

        isInNewIssueState = true;

        bool issueTrackerIsVisible = issueTracker.Visible;
        if (issueTrackerIsVisible)
        {
            ToggleMarkersMode(false);
        }
        Action restore = () =>
        {
            isInNewIssueState = false;
        };

        var create = new Action<GUICreateIssueMarkup.ReturnData>((returnData) =>
        {
            Vector2 pos = returnData.markupsPos;
            SheetMarkerData data = new SheetMarkerData();
            data.sheetDoc = sheetDocument;
            data.viewCenter = pos;
            data.viewZoom = 1f;
            data.markerPosSheet = pos;
            data.mapsOn3D = false;

            SheetsHelper.Transfrom2SceneData tr;
            if ((sheetDocument.sheet != null) && SheetsHelper.TransformSheetPosition2Scene(sheetDocument, pos, out tr))
            {
                Debug.LogWarning("mapsOn3D");
                data.mapsOn3D = true;
                data.portId = tr.portId;
                data.markerPosPort = tr.portUV;
                data.position3d = tr.scenePos;
                data.forward3d = tr.viewDir;
            }
            
			restore();
            ToggleMarkersMode(true);
            Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            Singleton<Markers2>.Instance.UserFinishedMarkerCreation(returnData.title, returnData.screenShotTexture, externalSMarker, returnData.texture, data, returnData.vimMarkups, null, null);
        });

        Action cancel = () =>
        {
            restore();
            if (issueTrackerIsVisible)
            {
                ToggleMarkersMode(true);
                RefreshMarkups();
            }
        };

		var openData = new GUICreateIssueMarkup.OpenData(GUICreateIssueMarkup.OpenData.Mode.eCREATION, create, cancel, true);
		openData.sheetVIew = currentSheetView;
        openData.zoomHandler = this;
        // The sheet view stays the background gesture handler, so the sheet can still be panned
        // while drawing.
        openData.backgroundHandlers = new List<IGestureHandler>() { currentSheetView };
        Singleton<GUICreateIssueMarkup>.Instance.Open(openData);
    }

    /// <summary>
    /// Opens the markup editor on the selected marker's markups. It works only while the tracker is
    /// open in markup mode with a marker selected.
    /// </summary>
    public void HandleOnEditMarkup()
    {
        if (isLoadingSheet)
            return;

        if (!issueTracker.Visible || issueModes.current != ToggleIssueModes.Mode.ModeMarkup || guiMarkers.selectedMarker == null)
            return;

        var marker = guiMarkers.selectedMarker.markerComponent.data;


        // Read before ToggleMarkersMode(false), which closes and clears the snapshot preview, so
        // that the editor opens with the preview's current zoom and pan.
        ImageGestureHandler.ImgProps screenshotProps = null;
        if (markerLargePreview.Visible)
        {
            screenshotProps = markerLargePreview.GetProps();
        }
    
        isInNewIssueState = true;

        ToggleMarkersMode(false);

        // Builds and opens the editor with the optional snapshot texture. Both create and cancel
        // leave new-issue state, reopen the panels and release the texture; create sends the
        // edited markups as a new markup comment on the marker.
        var openEditGui = new Action<Texture2D>(tex =>
        {
            Action restore = () =>
            {
                isInNewIssueState = false;
                ToggleMarkersMode(true);
                if (tex != null)
                    tex.UnUse();
            };    
            Action<GUICreateIssueMarkup.ReturnData> create = returnData =>
            {
                restore();

                vim.Marker.MarkupsComment comment = Markers2.CreateMarkupComment(returnData.screenShotTexture, returnData.vimMarkups);
                issueTracker.SendNewMarkup(marker, comment);
            };
            Action cancel = () =>
            {
                restore();
                RefreshMarkups();
            };

	        var openData = new GUICreateIssueMarkup.OpenData(GUICreateIssueMarkup.OpenData.Mode.eEDIT, create, cancel);
            openData.markups2edt = new List<vim.Marker.Markup>();
            if (issueTracker.selectedMarkups != null)
                openData.markups2edt.AddRange(issueTracker.selectedMarkups);
            openData.zoomHandler = (this);
            openData.texture = tex;
            openData.sheetVIew = currentSheetView;
            // Over a snapshot texture the sheet must not move, so an empty handler takes the
            // background gestures; without a texture the sheet view does.
            IGestureHandler backgroundHandler = (openData.texture == null) ? (IGestureHandler)currentSheetView : new EmptyGestureHandler();
            openData.backgroundHandlers = new List<IGestureHandler>() { backgroundHandler };

            if (openData.texture != null && screenshotProps != null)
            {
                openData.screenshotProps = screenshotProps;
            }

	        Singleton<GUICreateIssueMarkup>.Instance.Open(openData);
        });

        if (marker.snapshot != null)
        {
            // Opens the editor only if both the snapshot path and the downloaded texture are
            // present; otherwise the previous state is restored.
            Action snapshotFailed = () =>
            {
                isInNewIssueState = false;
                ToggleMarkersMode(true);
                RefreshMarkups();
            };
            // The snapshot is fetched in two steps, a path and then the downloaded image with
            // point filtering. An empty path or a null texture both end in snapshotFailed.
            vim.Marker.api.RequestSnapshot(marker, false,
                (result, path) =>
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        aux.ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point,
                            (texture) =>
                            {
                                if (texture != null)
                                    openEditGui(texture as Texture2D);
                                else
                                    snapshotFailed();
                            }
                            );
                    }
                    else
                    {
                        snapshotFailed();
                    }
                },
                null);
        }
        else
        {
            openEditGui(null);
        }
     
    }

    /// <summary>
    /// Lets the user annotate an image pasted in chat, using the editor in crop mode. The result
    /// goes back through whenEditFinished: true with the new texture, or false with null on cancel.
    /// The tracker must be open with a marker selected.
    /// </summary>
    public void HandleTexturePastedInChat(ChatMessageController.PasteTextureData pasteData)
    {
        if (isLoadingSheet)
            return;

        if (!issueTracker.Visible || guiMarkers.selectedMarker == null)
            return;

        isInNewIssueState = true;

        ToggleMarkersMode(false);
        Action restore = () =>
        {
            isInNewIssueState = false;
            ToggleMarkersMode(true);
            RefreshMarkups();
        };
        Action<GUICreateIssueMarkup.ReturnData> create = returnData =>
        {
            restore();
            pasteData.whenEditFinished(true, returnData.screenShotTexture);
        };
        Action cancel = () =>
        {
            restore();
            pasteData.whenEditFinished(false, null);
        };

        var openData = new GUICreateIssueMarkup.OpenData(GUICreateIssueMarkup.OpenData.Mode.eEDIT, create, cancel);
        openData.cropMode = true;
        openData.texture = pasteData.pastedTexture;
        Singleton<GUICreateIssueMarkup>.Instance.Open(openData);
    }

    
    /// <summary>
    /// Only a Title change matters here, since the fullscreen toolbar shows the issue title.
    /// </summary>
    void OnSelectedMarkerPropsChanged(MarkerComponent arg1, vim.Marker.Field arg2)
    {
        if (((int)arg2 & (int)vim.Marker.Field.Title) != 0)
        {
            fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
        }
    }

    /// <summary>
    /// Reacts to a new marker selection. In 2D mode, a marker on this sheet recentres on it here; a
    /// marker on exactly one other sheet opens that sheet at the marker; otherwise its markup view
    /// opens. In markup mode the markup view opens directly. With no marker or no sheet, only the
    /// markups are refreshed.
    /// </summary>
    public void HandleSelectedMarkerChanged(MarkerElement2 mrk2)
    {
        fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
        RefreshEditMarkupAccessability();

        if (mrk2 != null && sheetDocument != null)
        {
            MarkerComponent comp = mrk2.markerComponent;
            List< IssueSheetCache.Sheet > markerSheets = markers2.GetMarkerSheets(comp);
            if (issueModes.current == ToggleIssueModes.Mode.Mode2D)
            {
                int index = markerSheets.FindIndex(s => s.UUID == sheetDocument.UUID);
                bool onCurrentSheet = index >= 0;                
                bool onOnlyThatSheet = (markerSheets.Count == 1 && markerSheets[0].UUID != sheetDocument.UUID);

                if (onCurrentSheet)
                {
                    IssueSheetCache.Sheet sheet = markerSheets[index];
                    OpenFullViewAndSetSheet(sheetDocument.UUID, comp.data, sheet.pos, false, true);
                }
                else if (onOnlyThatSheet)
                {
                    IssueSheetCache.Sheet sheet = markerSheets[0];
                    OpenFullViewAndSetSheet(sheet.UUID, comp.data, sheet.pos, false, true);
                }
                else
                {
                    markers2.OpenIssueMarkup(comp);
                }
            }
            else if (issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
            {
                markers2.OpenIssueMarkup(comp);
            }
        }
        else
        {
            RefreshMarkups();
        }
    }

    /// <summary>
    /// The edit button is passive unless a marker is selected and the edit operation is allowed on
    /// it.
    /// </summary>
    void RefreshEditMarkupAccessability()
    {
        bool visible = guiMarkers.selectedVimMarker != null && markers2.IsEnabled(vim.Marker.OP.edit, guiMarkers.selectedVimMarker);
        editMarkup.Passive = !visible;
    }

    public void HandleSelectedMarkupChanged()
    {
        RefreshMarkups();
    }

    /// <summary>
    /// Switching to 3D closes the tracker through its handler and opens the marker in 3D. Switching
    /// to 2D or markup changes the mode first. Clicking 2D while already in 2D opens the marker's
    /// own sheet.
    /// </summary>
    public void HandleIssueModeClicked(ToggleIssueModes.Mode mode)
    {
        if (guiMarkers.selectedMarker != null)
        {
            var markercomp = guiMarkers.selectedMarker.markerComponent;
            if (mode != issueModes.current)
            {
                if (mode == ToggleIssueModes.Mode.Mode3D)
                {
                    issueTracker.CallCloseOnHandler();
                    markers2.OpenIn3D(markercomp);
                }
                else if (mode == ToggleIssueModes.Mode.Mode2D)
                {
                    issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
                    RefreshMarkups();
                }
                else if (mode == ToggleIssueModes.Mode.ModeMarkup)
                {
                    issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);

                    markers2.OpenIssueMarkup(markercomp);
                }
            }
            else if (mode == ToggleIssueModes.Mode.Mode2D)
            {
                markers2.OpenMarkerSheet(markercomp);
            }
        }
        RefreshEditMarkupVisibility();
    }


    /// <summary>
    /// The large preview covers the sheet, so sheet gestures are off while it is shown.
    /// CloseSnapshotMarkups turns them back on.
    /// </summary>
    public void ShowMarkupOnSnapshot(vim.Marker marker, List<vim.Marker.Markup> vimMarkups)
    {
        gestureEnableFlags.Set((int)eGestureEnableFlags.NotSnapshotView, false);

        markerLargePreview.Visible = true;
        markerLargePreview.Refresh(marker, vimMarkups);
    }

    public void CloseSnapshotMarkups()
    {
        gestureEnableFlags.Set((int)eGestureEnableFlags.NotSnapshotView, true);
        
        markerLargePreview.Visible = false;
        markerLargePreview.Clear();
    }

    /// <summary>
    /// A double-click on the sheet toggles fullscreen only while the tracker is open. It is ignored
    /// while the snapshot preview is up, because the preview handles its own double-click.
    /// </summary>
    void HandleDoubleClick()
    {
        if (issueTracker.Visible && markerLargePreview.Visible)
            return;


        if(issueTracker.Visible)
        {
            if (IsFullscreen)
                ShowNormalView(true);
            else
                ShowFullScreenView(true);
        }
    }

    void HandleOnSelectedSheetsChanged(List<ralveto.Project.Sheet> sheetsFilter)
    {
        RefreshToggleIssuesButton(sheetDocument);
    }

    /// <summary>
    /// The title shows the number of non-closed markers on the sheet. The toggle is on only when
    /// the tracker is open and the filter is exactly this sheet. With a null sheet the count shows
    /// 0 and the toggle state is left unchanged.
    /// </summary>
    void RefreshToggleIssuesButton(ralveto.Project.Sheet sheet)
    {
        if( sheet != null)
        {
            var markers = Singleton<Markers2>.Instance.GetNonClosedSheetMarkers(sheet);
            toggleIssues.Title = String.Format( UserText.Issues, markers.Count.ToString() );

            toggleIssues.CurrentState = (issueTracker.Visible && SelectedOnlyThisSheetFilter(sheet) == true)
                    ? 1 : 0;
        }
        else
        {
            toggleIssues.Title = String.Format( UserText.Issues, 0 );
        }
    }

    /// <summary>
    /// True only when the filter holds exactly one sheet and it is this one; a filter with this
    /// sheet and another returns false.
    /// </summary>
    bool SelectedOnlyThisSheetFilter(ralveto.Project.Sheet sh)
    {
        if (sh == null)
            return false;
        
        var filter = Singleton<MarkerFilers>.Instance.SelectedSheets;
        return (filter.Count == 1 && filter[0].UUID == sh.UUID);
    }
    





    /// <summary>
    /// Takes an int so it can be used where a count is passed in; the value is ignored.
    /// </summary>
    public void RefreshLayout(int i)
    {
        RefreshLayout();
    }

    /// <summary>
    /// The open marker panels take 256 px each on the right, so 3 panels give a 768 px margin. In
    /// fullscreen or with the tracker closed the margin is 0. The sheet view's margin is left alone
    /// while loading or with no view.
    /// </summary>
    void RefreshLayout()
    {
        int markerSize = 0;
        if (issueTracker.Visible && !IsFullscreen)
        {
            markerSize = guiMarkers.VisiblePanelsCount() * 256;
        }
        RectOffset marginRight = new RectOffset(0, markerSize, 0, 0);        
        toolbar2.setMargin(marginRight);

        markerLargePreview.SetMarginFromRight(markerSize);
        if (isLoadingSheet == false && currentSheetView != null)
        {
            currentSheetView.SetRightMargin(markerSize);
        }
    }

    public void Quit()
    {
        BackToGallery();
    }

	/// <summary>
	/// Before switching to the gallery screen, the open sheet is selected and scrolled into view
	/// there.
	/// </summary>
	void BackToGallery()
	{
		if (sheetDocument != null)
		{
			Singleton<DocumentsGallery>.Instance.SelectElementAndScrollTo(sheetDocument);
		}

        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
	}
}
