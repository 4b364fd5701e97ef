/*
 * Drives the issue tracker panel: it shows or hides the panel, holds a single current ITHandler
 * and forwards marker, comment, mode, paste and gamepad events to it, then recomputes which
 * toolbars and mode toggles are shown. Awake wires all of these events once. Open links the
 * handler before it refreshes, because RefreshToolbarAndScreenshot does nothing while no handler
 * is linked. Three fields hold the markup selection: selectedMarkups, markupCommentGuid (the
 * comment it came from) and IsChangeMarkupOnNewCommnets (whether newly arriving comments may
 * replace it).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using application.logic;
using aux;
using iGUI;
using UnityEngine;
using vim;
using ui.screens;


public class IssueTrackerScreen : MonoBehaviour
{
    public static IssueTrackerScreen Instance { get { return aux.Singleton<IssueTrackerScreen>.Instance; } }
    /// <summary>
    /// Backing fields for the properties below, which fill them from Singleton on first access and
    /// reuse them while they stay non-null.
    /// </summary>
    Markers2 _markers2;
    ClashToolbar _clashToolbar;
    GUIMarkers _guiMarkers;
    ToggleIssueModes _issueModes;

    [SerializeField]
    IssueTrackerToolbar toolbar;
    [SerializeField]
    iGUIElement container;
    [SerializeField]
    public GUIGesturesHandler guiGestureBlocker;

    public SelectDocumentPanel selectDocumentPanel;

    [SerializeField]
    iGUIElement mainContainer;
    
    Markers2 markers2
    {
        get
        {
            if (_markers2 == null)
                _markers2 = Singleton<Markers2>.Instance;
            return _markers2;
        }
    }

    ClashToolbar clashToolbar
    {
        get
        {
            if (_clashToolbar == null)
                _clashToolbar = Singleton<ClashToolbar>.Instance;

            return _clashToolbar;
        }
    }

    public GUIMarkers guiMarkers
    {
        get
        {
            if (_guiMarkers == null)
                _guiMarkers = Singleton<GUIMarkers>.Instance;
            return _guiMarkers;
        }
    }

    public ToggleIssueModes issueModes
    {
        get
        {
            if (_issueModes == null)
                _issueModes = Singleton<ToggleIssueModes>.Instance;

            return _issueModes;
        }
    }

    public ITHandler currentHandler { get; private set; }
    bool lastFullScreenMode;

    public bool Visible
    {
        get
        {
            return container.enabled;
        }
        // Keeps the gesture blocker enabled exactly while the container is, so input is blocked
        // only while the tracker shows.
        private set
        {
            container.enabled = value;
            guiGestureBlocker.IsEnabled = value;
        }
    }

    static Action<bool> axr;
    /// <summary>
    /// Starts with an empty delegate so it can be invoked without a null check when nothing has
    /// subscribed.
    /// </summary>
    public Action<bool> OnVisibilityChanged = (bool a) => {};
    
    /// <summary>
    /// When true, HandleMarkerCommentsAdded replaces the selection with the marker's latest
    /// markups; when false, the markup the user picked stays selected.
    /// </summary>
    bool IsChangeMarkupOnNewCommnets = true;
    public List<Marker.Markup> selectedMarkups { get; private set; }
    Guid markupCommentGuid = Guid.Empty;
    /// <summary>
    /// The handler is told only if forceUpdate is set, or if the call is not silent and the comment
    /// differs from the previous one. For example, silent=true with forceUpdate=false stores the
    /// selection but never notifies. markupCommentGuid is updated after the check, so the
    /// comparison uses the old value.
    /// </summary>
    void SelectMarkup(List<Marker.Markup> mrkp, Guid commentGuid, bool changeMarkupOnNewComments, bool silent = false, bool forceUpdate = false)
    {
        selectedMarkups = mrkp;
        IsChangeMarkupOnNewCommnets = changeMarkupOnNewComments;
        if (this.currentHandler != null && (forceUpdate || (!silent && 
                            markupCommentGuid != commentGuid)))
        {
            currentHandler.HandleSelectedMarkupChanged();   
        }
        markupCommentGuid = commentGuid;
    }

    public void SendNewMarkup(Marker mrk, Marker.MarkupsComment markupComment)
    {
        // Lets markups that arrive later through HandleMarkerCommentsAdded replace the selection
        // again.
        IsChangeMarkupOnNewCommnets = true;
        markers2.Send(mrk, new List<Marker.Comment> { markupComment });
    }
    
    public void Open(ITHandler handler)
    {
        // Visibility is captured before it is set, so OnVisibilityChanged fires only when the
        // panel actually goes from hidden to shown.
        bool wasVisible = Visible;
        Visible = true;

        LinkHandler(handler);
        if (currentHandler != null)
        {
            // Restores the view mode last stored by ToggleFullScreen.
            if (lastFullScreenMode)
                currentHandler.ShowFullScreenView(true);
            else
                currentHandler.ShowNormalView(true);
        }
        RefreshToolbarAndScreenshot();

        //for case if user open IT and then open right panel 
        aux.Singleton<ui.screens.RightPanel>.Instance.Child = null;
        
        if (wasVisible != Visible)
            this.OnVisibilityChanged(Visible);
    }

    public void FireSelectedIssueChanged()
    {
        if (this.currentHandler != null)
        {
            currentHandler.HandleSelectedMarkerChanged(this.guiMarkers.selectedMarker);
        }
    }

    public void CallCloseOnHandler()
    {
        if (this.currentHandler != null)
        {
            this.currentHandler.CloseIssueTracker();
        }
    }

    /// <summary>
    /// Calls from a handler that is not the current one are ignored, so a stale handler cannot
    /// close another handler's session.
    /// </summary>
    public void ActualClose(ITHandler handler)
    {
        if (this.currentHandler != handler)
            return;
        
        UnlinkHandler();

        RefreshToolbarAndScreenshot();

        bool wasVisible = Visible;
        Visible = false;
        
        // Markers are cleaned and listeners notified only on a real shown-to-hidden transition.
        if (wasVisible != Visible) {
            guiMarkers.Clean();
            this.OnVisibilityChanged(Visible);
        }
    }

    /// <summary>
    /// With a selected marker, its markup is opened through Markers2; otherwise markup mode is
    /// forced and the scene screen opens with the tracker.
    /// </summary>
    public void OpenOnSelectedIssueOrEmptyView()
    {
        var sm = aux.Singleton<GUIMarkers>.Instance.selectedMarker;
        if (sm != null)
        {
            aux.Singleton<Markers2>.Instance.OpenIssueMarkup(sm.markerComponent);
        }
        else
        {
            aux.Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            aux.Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
        }
    }

    #region Handler logic
    public void LinkHandler(ITHandler handler)
    {
        ChangeHandler(handler);
    }

    void UnlinkHandler()
    {
        ChangeHandler(null);
    }

    /// <summary>
    /// The old handler is unsubscribed before the swap. Linking the handler that is already current
    /// unsubscribes it and then subscribes it again.
    /// </summary>
    void ChangeHandler(ITHandler handler)
    {
        if (currentHandler != null)
        {
            currentHandler.UnsubscribeFromIssueTracker();
        }

        currentHandler = handler;
        
        if (currentHandler != null)
        {
            currentHandler.SubscribeForIssueTracker();
        }
    }
    #endregion

    void Awake()
    {
        Singleton<ToolTip>.Instance.OnClashModeChanged += Tooltip_OnClashModeChanged;
        Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        
        guiMarkers.SetCurrentToolBar(this.toolbar);
        guiMarkers.markerChat.OnTexturePasted += OnTexturePastedinChat;
        
        toolbar.addNewMarkerButton.onCreateMarker += this.HandleOnCreateMarker;
        
        guiMarkers.OnOpenedPanelsCountChanged += HandleOpenedPanelsCountChanged;
        guiMarkers.OnCommentClicked += guiMarkers_OnCommentClicked;

        Singleton<GUIMarkerChat>.Instance.OnMarkupsImageCommentClicked += Instance_OnMarkupsImageCommentClicked;

        LoadedProject.OnProjectDidUnloaded += () =>
        {
            if (issueModes != null)
            {
                issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            }
        };
        
        guiMarkers.OnSelectedMarkerChanged += guiMarkers_OnSelectedMarkerChanged;
        // The arrow and line sheet indicators are shown in turn: the arrow while the document
        // panel is visible, the lines while it is not.
        selectDocumentPanel.OnVisibilityChanged += visible =>
        {
            issueModes.sheetsIndicatorArrow.setEnabled(visible);
            issueModes.sheetsIndicatorLines.setEnabled(!visible);
        };
        
        // Mode clicks are forwarded only while a handler is linked, and the toolbars are refreshed
        // after it reacts.
        issueModes.OnModeClicked += m => {
            if (currentHandler != null) {
                currentHandler.HandleIssueModeClicked(m);
                RefreshToolbarAndScreenshot();
            }
        };
        
        //since we need to update marker's comments in 2d / 3d layer if BCF
        //message changes
        Singleton<Markers2>.Instance.OnMarkerCommentsAdded += HandleMarkerCommentsAdded;
        
        Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);

        // On hide, the selected marker's scene view selection is turned off.
        this.OnVisibilityChanged += (v) =>
        {
            //unselect marker, if marker was opened from the comment in chat
            if (!v && this.guiMarkers.selectedMarker != null)
            {
                this.guiMarkers.selectedMarker.markerComponent.ToggleSelectViewOnGameObject(false);
            }
        };
    }

    void OnTexturePastedinChat(ChatMessageController.PasteTextureData data)
    {
        if (currentHandler != null)
        {
            currentHandler.HandleTexturePastedInChat(data);
        }
    }
    
    /// <summary>
    /// RB switches between fullscreen and normal view, but only while the tracker is visible and,
    /// under forced VR, only while the VR GUI is shown.
    /// </summary>
    void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
    {
        if (!this.Visible)
        {
            return;
        }
        if (VRManager.VRForced && !VRGUI.IsGUIVisible())
        {
            return;
        }
        
        //don't know why, but issue tracker has its own logic for RB click 
        if (ev.buttons.Contains(GamepadButtons.RB))
        {
            if (this.currentHandler.IsFullscreen)
            {
                this.currentHandler.ShowNormalView(true);
            }
            else
            {
                this.currentHandler.ShowFullScreenView(true);
            }
        }
    }

    /// <summary>
    /// Acts only for a visible tracker with a handler and a selected marker that has a clash.
    /// Entering clash mode goes fullscreen; leaving it returns to normal view and highlights the
    /// marker's selections again.
    /// </summary>
    void Tooltip_OnClashModeChanged (bool isClashMode)
    {
        if (!Visible)
            return;

        if (this.currentHandler == null)
            return;

        //initial event is caused before markers are initialized
        var sm = guiMarkers.selectedVimMarker;
        if (sm == null)
            return;
        if (!sm.IsExistClash())
            return;

        if (isClashMode)
        {
            currentHandler.ShowFullScreenView(true);
        }
        else
        {
            currentHandler.ShowNormalView(true);
            markers2.TryHighlightSelections(sm);
        }
    }

    /// <summary>
    /// The markups are selected silently, so SelectMarkup does not notify the handler. The handler
    /// learns of the change through HandleSelectedMarkerChanged instead, followed by a toolbar
    /// refresh.
    /// </summary>
    void guiMarkers_OnSelectedMarkerChanged(MarkerElement2 m)
    {
        if (selectDocumentPanel.Visible)
        {
            selectDocumentPanel.Visible = false;
        }
        
        const bool silentMode = true;

        if (m != null)
        {
            var markerComp = m.markerComponent;
            var mrk = markerComp.data;
            //send null because of messages from chat when markup should have to removed from viewer 
            SelectMarkup(mrk.Markups, mrk.MarkupsCommentGUID, true, silentMode);
        }
        else
        {
            SelectMarkup(null, Guid.Empty, true, silentMode); 
        }
        if (this.currentHandler != null)
        {
            currentHandler.HandleSelectedMarkerChanged(m);
            RefreshToolbarAndScreenshot();
        }
    }

    /// <summary>
    /// Outside markup mode, the handler is switched to markup mode first so that the clicked
    /// comment's markup can be shown.
    /// </summary>
    void Instance_OnMarkupsImageCommentClicked(MarkerComponent comp, Marker.MarkupsComment cmnt)
    {
        if (issueModes.current != ToggleIssueModes.Mode.ModeMarkup &&
            currentHandler != null)
        {
            currentHandler.HandleIssueModeClicked(ToggleIssueModes.Mode.ModeMarkup);
            guiMarkers_OnCommentClicked(cmnt);
            RefreshToolbarAndScreenshot();
        }
        else
        {
            guiMarkers_OnCommentClicked(cmnt);
        }
    }

    /// <summary>
    /// Finds the clicked comment (last match by GUID), then walks backward to the nearest markups
    /// comment at or before it. For example, with [A markup, B text, C markup, D text], clicking B
    /// selects A; C comes later, so the flag is false and new comments won't replace A. Clicking D
    /// selects C, and the flag is true.
    /// </summary>
    void guiMarkers_OnCommentClicked(Marker.Comment cmnt)
    {
        var mrk = guiMarkers.selectedVimMarker;
        if (mrk == null)
            return;
        var comments = mrk.Comments;
        int indx = comments.FindLastIndex(c => c.GUID == cmnt.GUID);
        if (indx < 0)
            return;
        
        Marker.MarkupsComment markupComment = null;
        for (int i = indx; i >= 0; i--)
        {
            markupComment = comments[i] as Marker.MarkupsComment;
            if (markupComment != null)
                break;
        }
        // silentMode = false, because user manually selected markup
        bool blockChangingMarkupOnGotNewComments = !MarkupCommentExistsFromIndex(indx + 1, comments);
        // forceUpdate is true in both branches, so the handler is always notified. When no markups
        // comment precedes the clicked one, the selection is cleared.
        if (markupComment != null)
        {
            SelectMarkup(markupComment.Markups, markupComment.GUID, 
                blockChangingMarkupOnGotNewComments, false,
                true //force markup update- sometimes there are invisible markup when they need to be shwon
            );
        }
        else
        {
            SelectMarkup(null, Guid.Empty, blockChangingMarkupOnGotNewComments, false, true);
        }
    }

    /// <summary>
    /// Scans from indx to the end of the list; an indx at or past Count returns false.
    /// </summary>
    bool MarkupCommentExistsFromIndex(int indx, List<Marker.Comment> cmnts)
    {
        for (int i = indx; i < cmnts.Count; i++)
        {
            if (cmnts[i] is Marker.MarkupsComment)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The GUI list is updated first. Then, if replacement is allowed and the comments belong to
    /// the selected marker, its current markups are selected non-silently, which notifies the
    /// handler when MarkupsCommentGUID differs from the stored one.
    /// </summary>
    void HandleMarkerCommentsAdded(MarkerComponent marker, List<Marker.Comment> newComments)
    {
        guiMarkers.HandleMarkerCommentsAdded(marker, newComments);

        if (IsChangeMarkupOnNewCommnets)
        {
            var mrk = guiMarkers.selectedVimMarker;
            if (mrk != null &&
                marker.data.GUID == mrk.GUID)
            {
                var markups = marker.data.Markups;
                if (markups != null)
                {
                    SelectMarkup(markups, marker.data.MarkupsCommentGUID, IsChangeMarkupOnNewCommnets);
                }
            }
        }
    }
    
    //hide it in other states
    void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        // Message and modal boxes are overlays, so they leave the tracker as it is.
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
        {
            return;
        }

        switch (to)
        {
            case ScreensEnum.SCENE_SCREEN:
                break;
            case ScreensEnum.SHEET_FULLVIEW_SCREEN:
                break;
            // Any screen other than the scene or sheet full view resets the view to normal and
            // asks the handler to close the tracker.
            default:
                //normal view - so screentshot of IT will not be shown
                if (currentHandler != null)
                {
                    currentHandler.ShowNormalView(true);
                }

                CallCloseOnHandler();
                break;
        }
    }

    /// <summary>
    /// The mode is stored so that the next Open restores it. Fullscreen hides the main container.
    /// </summary>
    public void ToggleFullScreen(bool fullscreen)
    {
        this.lastFullScreenMode = fullscreen;
        
        mainContainer.setEnabled(!fullscreen);
        RefreshToolbarAndScreenshot();
    }
    
    void HandleOpenedPanelsCountChanged(int count)
    {
        RefreshToolbarAndScreenshot();
    }

    /// <summary>
    /// A marker supplied by the CAD viewer takes priority; only when none is returned does the
    /// handler create a new issue.
    /// </summary>
    void HandleOnCreateMarker()
    {
        var sm = DorviLin.ViewerMaster.instance != null ? DorviLin.ViewerMaster.instance.RequestSMarkerFromCad() : null;
        if (sm != null)
        {
            DorviLin.ViewerMaster.CreateNewMarker(sm);
        }
        else
        { 
            if (currentHandler != null )
                currentHandler.HandleOnCreateNewIssue();
        }
    }

    public void RefreshToolbarAndScreenshot()
    {
        //for case where is uncorrectly closed project - toolbar could not be disabled
        if (currentHandler == null)
        { 
            return;
        }

        MarkerComponent selComp = null;
        if (guiMarkers.selectedMarker != null)
        {
            selComp = guiMarkers.selectedMarker.markerComponent;   
        }
        
        // With no selected marker, the clash toolbar, its hotkeys and the mode toggles are all
        // turned off.
        if (selComp == null)
        {
            clashToolbar.Visible = false;
            issueModes.Visible = false;
            clashToolbar.ActiveForHotkeys = false;
            return;
        }

        // Each visible marker panel takes 256 px. For example, on a 1920 px screen, 7 panels leave
        // 128 px, which is more than 60, so there is room; 8 panels leave -128, so there is room
        // only in fullscreen.
        int markerBtnCount = guiMarkers.VisiblePanelsCount();
        float rightRestPart = UnityHelpers.ui3ScreenWidth - markerBtnCount * 256;
        bool enoughFreeSpace = currentHandler.IsFullscreen || rightRestPart > 60;
		issueModes.Visible =  Visible && enoughFreeSpace && !Singleton<ToolTip>.Instance.IsClashMode;

        // 2D mode is enabled when the marker projects onto at least one sheet; the sheets
        // indicator appears only for more than one sheet.
        var markerSheetsCnt = markers2.GetMarkerSheets(selComp).Count;
        var enable2dMode = markerSheetsCnt > 0;
        issueModes.ToggleActive(ToggleIssueModes.Mode.Mode2D, enable2dMode);
        issueModes.sheetsIndicator.setEnabled(markerSheetsCnt > 1);

        var theProject = LoadedProject.Instance;
        // 3D mode requires both a viewer scene in the project and a camera on the marker.
        var exists3dViewer = theProject != null && theProject.Prj4_IsExistViewerScene() && selComp.data.Camera != null;
        issueModes.ToggleActive(ToggleIssueModes.Mode.Mode3D, exists3dViewer);

        var hasClash = selComp != null && selComp.data.clash != null;
        bool isClashMode = Singleton<ToolTip>.Instance.IsClashMode;
		clashToolbar.Visible = enoughFreeSpace && Visible && hasClash && !isClashMode;

        // Hotkeys follow the same conditions as toolbar visibility, except that free space is not
        // checked.
        clashToolbar.ActiveForHotkeys = Visible && hasClash && !isClashMode;
        
        if (!Visible || !hasClash)
        {
            //in clash mode - this methods turn on/off rendering
            aux.Singleton<ClashToolbar>.Instance.ResumeRendering();    
        }
    }
}
