/*
 * Runs the overlay of the 3D scene screen: the large marker snapshot preview, its zoom buttons,
 * the fullscreen toolbar, the markup toolbar and the edit-markup button, all driven by the issue
 * tracker screen, the marker panels and the markup editor window. Awake subscribes the buttons and
 * events, and state changes reach the screen through ProcessStateChanging and RefreshVisibility,
 * which minimize it or reopen it. Open settles the issue mode and tracker visibility, then
 * RefreshMarkups picks what the preview shows, and RefreshView and RefreshLayout enable controls
 * and shift content left of the visible marker panels. Creating or editing markups closes the
 * tracker and opens the markup window with finish and reject callbacks that reopen it. Static
 * helpers load the 3D scene behind the progress screen when none exists and report whether a scene
 * is present afterwards.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using iGUI;
using aux;
using application.logic;
using ralveto;
using amazon.lib;
using Features = application.logic.FeaturesController;
using Vector2 = UnityEngine.Vector2;

namespace ui.screens
{
    public class SceneScreen : ui.common.Screen, ITHandler
    {
        /// <summary>
        /// Resolved through the shared singleton helper; this class keeps no static reference of
        /// its own.
        /// </summary>
        public static SceneScreen Instance { get { return aux.Singleton<SceneScreen>.Instance; } }
        [SerializeField]
        private iGUI.iGUIElement commonContent;

        [SerializeField]
        private iGUI.iGUIElement markupToolbar;

        [SerializeField]
        private MarkerSnapshotPreview markerLargePreview;

        [SerializeField]
        private MarkerFullscreenToolbar fullscreenToolbar;


        [SerializeField]
        private ui.common.Element editMarkup;

        [SerializeField]
        private ui.common.Element zoomIn;
        [SerializeField]
        private ui.common.Element fitToScreen;
        [SerializeField]
        private ui.common.Element zoomOut;

        [SerializeField]
        private GUIGesturesHandler guiGestureBlocker;

        private IssueTrackerScreen _issueTracker;

        /// <summary>
        /// Lazily cached: the issue tracker singleton is looked up again on each access until it
        /// returns non-null.
        /// </summary>
        private IssueTrackerScreen issueTracker
        {
            get
            {
                if (_issueTracker == null)
                {
                    _issueTracker = IssueTrackerScreen.Instance;
                }
                return _issueTracker;
            }
        }

        private Markers2 _markers2;

        /// <summary>
        /// Same lazy caching as the issue tracker accessor, for the markers singleton.
        /// </summary>
        private Markers2 markers2
        {
            get
            {
                if (_markers2 == null)
                {
                    _markers2 = Markers2.Instance;
                }
                return _markers2;
            }
        }


        /// <summary>
        /// True only while the screen is not minimized and the large preview is showing.
        /// </summary>
        public bool OpenedWithScreenshot()
        {
            return !Minimized && markerLargePreview.Visible;
        }


        /// <summary>
        /// Runs base setup first, then wires every button and event; subscriptions made here are
        /// held for the object's lifetime. A tracker visibility change re-applies visibility for
        /// whatever state the features controller is in now.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            issueTracker.OnVisibilityChanged += (b) =>
            {
                RefreshVisibility(Features.Instance.CurrentState);
            };

            editMarkup.clickCallback += HandleOnEditMarkup;

            ProjectManager.Instance.Prj4_ChangedViewerScene += Instance_Prj4_ChangedViewerScene;

            fullscreenToolbar.close.clickCallback += CloseFullscreen;

            guiMarkers.OnSelectedMarkerPropsChanged += OnSelectedMarkerPropsChanged;

            markerLargePreview.doubleClick += HandleMarkerPreviewDoubleClick;
            markerLargePreview.SetGuiBliockers(new List<GUIGesturesHandler> { issueTracker.guiGestureBlocker, guiGestureBlocker });
            zoomIn.clickCallback += ZoomInHandler;
            zoomOut.clickCallback += ZoomOutHandler;
            fitToScreen.clickCallback += FitToScreenHandler;

            // The fullscreen toolbar shares the normal handlers, so zoom behaves the same from
            // either toolbar.
            fullscreenToolbar.zoomIn.clickCallback += ZoomInHandler;
            fullscreenToolbar.zoomOut.clickCallback += ZoomOutHandler;
            fullscreenToolbar.fitToScreen.clickCallback += FitToScreenHandler;

            markers2.OnPermissionsChanged += RefreshEditMarkupAccessability;

            GUICreateIssueMarkup.Instance.OnVisibilityChanged += RefreshView;
        }

        /// <summary>
        /// Hides any tooltip, then leaves fullscreen for both this screen and the issue tracker.
        /// </summary>
        private void CloseFullscreen()
        {
            ToolTip.Instance.IsActive = false;
            ShowNormalView(true);
        }

        /// <summary>
        /// Both zoom button sets are switched together so neither toolbar offers zoom while the
        /// other cannot.
        /// </summary>
        private void ToggleZoomPanels(bool enabled)
        {
            zoomIn.enabled = enabled; ;
            zoomOut.enabled = enabled;
            fitToScreen.enabled = enabled;

            fullscreenToolbar.zoomIn.enabled = enabled;
            fullscreenToolbar.zoomOut.enabled = enabled;
            fullscreenToolbar.fitToScreen.enabled = enabled;
        }


        /// <summary>
        /// Keeps the preview and all zoom buttons in step; the zoom handlers still check preview
        /// visibility on their own.
        /// </summary>
        private void ToggleMarkerPreviewVisible(bool enabled)
        {
            ToggleZoomPanels(enabled);
            markerLargePreview.Visible = enabled;
        }

        private void ZoomInHandler()
        {
            if (markerLargePreview.Visible)
            {
                markerLargePreview.ZoomIn();
            }
        }

        private void ZoomOutHandler()
        {
            if (markerLargePreview.Visible)
            {
                markerLargePreview.ZoomOut();
            }
        }

        private void FitToScreenHandler()
        {
            if (markerLargePreview.Visible)
            {
                // Fits to the whole screen rectangle, without subtracting the right margin that
                // RefreshLayout reserves for marker panels.
                markerLargePreview.FitToScreen(new Rect(0, 0, Screen.width, Screen.height));
            }
        }


        public ToggleIssueModes issueModes { get { return issueTracker.issueModes; } }

        public GUIMarkers guiMarkers { get { return issueTracker.guiMarkers; } }



        /// <summary>
        /// Reentrancy guard: Open sets the current state, and ProcessStateChanging checks this flag
        /// before calling Open again.
        /// </summary>
        bool opening = false;

        /// <summary>
        /// Order matters: the mode and tracker are settled before the state is set, and the 3D
        /// fallback checks the tracker's visibility afterwards, so RefreshMarkups sees the final
        /// mode.
        /// </summary>
        public void Open(bool openIssueTracker = false)
        {
            if (opening) return;
            opening = true;

            // 2D mode never stays selected when this screen opens; markup mode replaces it.
            if (issueModes.current == ToggleIssueModes.Mode.Mode2D)
            {
                issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            }
            if (openIssueTracker)
            {
                OpenIssueTracker();
            }
            else
            {
                CloseIssueTracker();
            }
            Features.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;

            vim.Marker selMrk = guiMarkers.selectedVimMarker;
            // A marker with no camera has no 3D view, so 3D mode falls back to markup for it.
            if (issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.Mode3D
                && selMrk != null && selMrk.Camera == null)
            {
                Debug.LogWarning("issue doesn't have 3d, switching to markup mode");
                issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            }
            RefreshMarkups();
            RefreshLayout();
            // The guard covers only up to the layout refresh; the fullscreen check and title
            // update run with it cleared.
            opening = false;

            // Fullscreen is dropped when the tracker ended up hidden, so the fullscreen toolbar is
            // not left on its own.
            if (IsFullscreen && !issueTracker.Visible)
            {
                ShowNormalView(true);
            }

            fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
        }

        public void OpenWithIssueTracker()
        {
            Open(true);
        }

        public bool IsFullscreen { get { return fullscreenToolbar.Visible; } }

        /// <summary>
        /// Double-click toggles fullscreen while the preview is visible. Entering fullscreen is
        /// refused over the marker panels at the right edge, 256 pixels each: with a 1920-wide
        /// screen and 2 panels, clicks at x above 1408 do nothing.
        /// </summary>
        private void HandleMarkerPreviewDoubleClick(Vector2 mousePos)
        {
            if (markerLargePreview.Visible)
            {
                if (fullscreenToolbar.Visible)
                {
                    ShowNormalView(true);
                }
                else
                {
                    int panesCount = guiMarkers.VisiblePanelsCount();
                    if (mousePos.x > Screen.width - panesCount * 256) return;

                    ShowFullScreenView(true);
                }
            }
        }

        /// <summary>
        /// Only with the tracker visible, a marker selected and markup mode active does the preview
        /// open. It then shows, in order of preference, the marker's snapshot markups, the newest
        /// markups comment of a marker created on a sheet, or the no-snapshot view. Every other
        /// case closes the preview.
        /// </summary>
        private void RefreshMarkups()
        {
            vim.Marker mrk = guiMarkers.selectedVimMarker;


            if (issueTracker.Visible && mrk != null && issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
            {
                bool rendererThingShowed = false;
                if (mrk.snapshot != null)
                {
                    ShowMarkupOnSnapshot(mrk, issueTracker.selectedMarkups);
                    rendererThingShowed = true;
                }
                else
                {
                    if (IssueSheetCache.MarkerCreatedOnSheet(mrk))
                    {
                        Markers2.Instance.SyncComments(mrk, null);
                        if (mrk.Comments != null)
                        {
                            // FindLastIndex returns -1 when the list holds no markups comment,
                            // which leads to the no-snapshot view.
                            int lastMrkupIndex = mrk.Comments.FindLastIndex(
                                (c) => { return c is vim.Marker.MarkupsComment; });
                            if (lastMrkupIndex >= 0)
                            {
                                var mrkpsCom = mrk.Comments[lastMrkupIndex] as vim.Marker.MarkupsComment;
                                ToggleMarkerPreviewVisible(true);
                                markerLargePreview.ShowOnlySnapshot(mrk, mrkpsCom);
                                rendererThingShowed = true;
                            }
                        }
                    }
                }
                if (!rendererThingShowed)
                {
                    ToggleMarkerPreviewVisible(true);
                    markerLargePreview.ShowNoIssueSnapshot();
                }
            }
            else
            {
                CloseSnapshotMarkups();
            }

            // Runs in every branch so the buttons match the new preview state.
            RefreshView();
        }

        /// <summary>
        /// Fullscreen is left first, tracker included, and the preview is cleared after the tracker
        /// closes.
        /// </summary>
        public void CloseIssueTracker()
        {
            ShowNormalView(false);
            issueTracker.ActualClose(this);


            CloseSnapshotMarkups();
        }

        /// <summary>
        /// Forces markup mode, opens the screen with the tracker, then replays the current
        /// selection so the preview follows it.
        /// </summary>
        public void HandleIssueTrackerBtn()
        {
            issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            OpenWithIssueTracker();
            HandleSelectedMarkerChanged(guiMarkers.selectedMarker);
        }

        public void OpenIssueTracker()
        {
            issueTracker.Open(this);
        }

        /// <summary>
        /// The same handler references are removed in UnsubscribeFromIssueTracker. The immediate
        /// refreshes bring layout and button state up to date without waiting for an event.
        /// </summary>
        public void SubscribeForIssueTracker()
        {
            guiMarkers.OnOpenedPanelsCountChanged += RefreshLayout;
            issueTracker.OnVisibilityChanged += RefreshLayout;
            RefreshLayout();
            RefreshEditMarkupAccessability();
        }

        public void UnsubscribeFromIssueTracker()
        {
            guiMarkers.OnOpenedPanelsCountChanged -= RefreshLayout;
            issueTracker.OnVisibilityChanged -= RefreshLayout;
        }

        /// <summary>
        /// Overload that fits the visibility event's signature; the argument is ignored.
        /// </summary>
        public void RefreshLayout(bool vis)
        {
            RefreshLayout();
        }

        /// <summary>
        /// Overload that fits the panel-count event's signature; the argument is ignored.
        /// </summary>
        public void RefreshLayout(int i)
        {
            RefreshLayout();
        }

        public void ShowMarkupOnSnapshot(vim.Marker marker, List<vim.Marker.Markup> vimMarkups)
        {
            ToggleMarkerPreviewVisible(true);
            markerLargePreview.Refresh(marker, vimMarkups);
        }

        /// <summary>
        /// Hides the preview and its zoom buttons, then clears its content.
        /// </summary>
        public void CloseSnapshotMarkups()
        {
            ToggleMarkerPreviewVisible(false);

            markerLargePreview.Clear();
        }


        /// <summary>
        /// The right margin is 256 pixels per visible marker panel while the tracker shows outside
        /// fullscreen, otherwise 0; 3 panels give 768. The markup toolbar and the preview both get
        /// the same margin.
        /// </summary>
        void RefreshLayout()
        {
            int rightMargin = 0;
            if (issueTracker.Visible && !IsFullscreen)
            {
                rightMargin = guiMarkers.VisiblePanelsCount() * 256;
            }
            markupToolbar.setMargin(new RectOffset(0, rightMargin, 0, 0));

            markerLargePreview.SetMarginFromRight(rightMargin);
        }

        private void OnSelectedMarkerPropsChanged(MarkerComponent arg1, vim.Marker.Field arg2)
        {
            // The field value is a bit set, so the title refreshes whenever the Title bit is among
            // the changed fields.
            if ((arg2 & vim.Marker.Field.Title) != 0)
            {
                fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
            }
        }

        /// <summary>
        /// For a selected marker, 3D mode opens the markup only when the marker lacks a camera, and
        /// markup mode always opens it. 2D mode does nothing further. With no selection, or a
        /// selection without a component, the preview is recomputed, which closes it.
        /// </summary>
        public void HandleSelectedMarkerChanged(MarkerElement2 mrk2)
        {
            fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
            RefreshEditMarkupAccessability();

            if (mrk2 != null &&
                mrk2.markerComponent != null)
            {
                MarkerComponent mc = mrk2.markerComponent;
                if (issueModes.current == ToggleIssueModes.Mode.Mode3D)
                {
                    bool has3D = mc.data.Camera != null;
                    if (!has3D)
                    {
                        markers2.OpenIssueMarkup(mc);
                    }
                }
                else
                if (issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
                {
                    markers2.OpenIssueMarkup(mc);
                }
            }
            else
            {
                RefreshMarkups();
            }
        }

        private void RefreshEditMarkupAccessability()
        {
            // The button is passive when nothing is selected or the EditMarkup operation is not
            // permitted for the selection.
            bool markerSelected = guiMarkers.selectedVimMarker != null;
            bool markupEditable = markerSelected && markers2.IsEnabled(vim.Marker.OP.EditMarkup, guiMarkers.selectedVimMarker);
            var enable = markerSelected && markupEditable;
            editMarkup.Passive = !enable;
        }


        public void HandleSelectedMarkupChanged()
        {
            RefreshMarkups();
        }

        /// <summary>
        /// Does nothing without a selection or when the clicked mode is already current. Otherwise
        /// it asks the markers module to open the marker in the requested view; the current mode is
        /// not changed here.
        /// </summary>
        public void HandleIssueModeClicked(ToggleIssueModes.Mode mode)
        {
            MarkerElement2 mrk2 = guiMarkers.selectedMarker;
            if (mrk2 != null && mode != issueModes.current)
            {
                var mc = mrk2.markerComponent;
                if (mode == ToggleIssueModes.Mode.Mode3D)
                {
                    markers2.OpenIn3D(mc);
                }
                else
                if (mode == ToggleIssueModes.Mode.Mode2D)
                {
                    markers2.OpenMarkerSheet(mc);
                }
                else
                if (mode == ToggleIssueModes.Mode.ModeMarkup)
                {
                    markers2.OpenIssueMarkup(mc);
                }
            }
        }

        public void HandleOnCreateNewIssue()
        {
            CreateNewIssue();
        }

        /// <summary>
        /// Without a scene the markup starts on a blank 1024×768 texture; otherwise a screenshot is
        /// taken and passed through the scale helper. In both cases the texture is destroyed once
        /// the markup window finishes or is rejected.
        /// </summary>
        public void CreateNewIssue()
        {
            if (SceneBuilder2.Instance == null)
            {
                CreateMarkerWithImage(new Texture2D(1024, 768), true);
            }
            else
            {
                Action<Texture2D> OnSnapshotCreated = (texture) =>
                {
                    texture = TextureHelper.Scale2FitIfLargerForIssue(texture);
                    CreateMarkerWithImage(texture, true);
                };
                ScreenBaker.Instance.CreateScreenShot(OnSnapshotCreated);
            }
        }

        /// <summary>
        /// The camera transform and highlighted objects are captured before the tracker closes, so
        /// the issue records the view at the moment of creation. Tracker visibility is remembered
        /// so that rejecting reopens the tracker only if it was open before.
        /// </summary>
        void CreateMarkerWithImage(Texture2D texture2Markup, bool destroyTexture)
        {
            vim.Marker.CameraTransform camPos = Markers2.Instance.GetCameraTransformForIssue();
            List<vim.Marker.Selection> selections = Markers2.Instance.GetHighlghtedObjects();
            bool issueTrackerIsVisible = issueTracker.Visible;
            if (issueTrackerIsVisible)
            {
                CloseIssueTracker();
            }
            Action destroyTextureAct = () => {
                if (destroyTexture) {
                    UnityEngine.Object.Destroy(texture2Markup);
                }
            };
            // On finish the tracker reopens in markup mode before the new marker is handed to the
            // markers module, then the source texture is destroyed if requested.
            Action<GUICreateIssueMarkup.ReturnData> OnCreateIssueFinished = (returnData) => {
                OpenIssueTracker();
                ToggleIssueModes.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
                Markers2.Instance.UserFinishedMarkerCreation(
                    returnData.title,
                    returnData.screenShotTexture,
                    null,
                    returnData.texture,
                    null,
                    returnData.vimMarkups,
                    camPos, selections);
                destroyTextureAct();
            };
            Action OnCreateIssueRejected = () => {
                if (issueTrackerIsVisible)
                {
                    OpenIssueTracker();
                    RefreshMarkups();
                }
                destroyTextureAct();
            };
            var openData = new GUICreateIssueMarkup.OpenData(GUICreateIssueMarkup.OpenData.Mode.eCREATION, OnCreateIssueFinished, OnCreateIssueRejected) {
                texture = texture2Markup,
                backgroundHandlers = new List<IGestureHandler>{ new EmptyGestureHandler()}
            };
            GUICreateIssueMarkup.Instance.Open(openData);
        }

        /// <summary>
        /// Works only with the tracker visible, markup mode active and a marker selected. The
        /// preview's image properties and the current selection are captured now, because the
        /// snapshot arrives later through a download.
        /// </summary>
        public void HandleOnEditMarkup()
        {
            var marker = guiMarkers.selectedMarker;
            if (!issueTracker.Visible || issueModes.current != ToggleIssueModes.Mode.ModeMarkup ||
                marker == null)
            {
                return;
            }
            vim.Marker vimMarker = guiMarkers.selectedMarker.markerComponent.data;
            ImageGestureHandler.ImgProps screenshotProps = null;
            if (markerLargePreview.Visible)
            {
                screenshotProps = markerLargePreview.GetProps();
            }
            MarkerElement2 lastSelectedMarker = guiMarkers.selectedMarker;
            // Runs after the download and gives up if the scene screen is no longer current, the
            // markup window is already open, or the selection changed in the meantime.
            Action<Texture2D> OpenEditGui = (tex) => {
                if (Features.Instance.CurrentState != ScreensEnum.SCENE_SCREEN)
                {
                    return;
                }
                if (GUICreateIssueMarkup.Instance.Visible)
                {
                    return;
                }
                if (guiMarkers.selectedMarker != lastSelectedMarker)
                {
                    return;
                }
                CloseIssueTracker();
                // Both outcomes reopen the tracker and call UnUse on the downloaded texture;
                // rejecting also recomputes the preview.
                Action restore = () => {
                    OpenIssueTracker();
                    if (tex != null)
                    {
                        tex.UnUse();
                    }
                };
                // A finished edit becomes a new markups comment on the marker captured before the
                // download.
                Action<GUICreateIssueMarkup.ReturnData> OnCreateIssueFinished = (returnData) => {
                    restore();
                    var mc = Markers2.CreateMarkupComment(returnData.screenShotTexture, returnData.vimMarkups);
                    issueTracker.SendNewMarkup(vimMarker, mc);
                };
                Action OnCreateIssueRejected = () => {
                    restore();
                    RefreshMarkups();
                };
                var openData = new GUICreateIssueMarkup.OpenData(GUICreateIssueMarkup.OpenData.Mode.eEDIT, OnCreateIssueFinished, OnCreateIssueRejected) {
                    markups2edt = issueTracker.selectedMarkups,
                    texture = tex,
                    backgroundHandlers = new List<IGestureHandler> {new EmptyGestureHandler()}
                };

                // The captured zoom and position are applied only when a texture arrived and the
                // preview was showing at click time.
                if (tex != null && screenshotProps != null)
                {
                    openData.screenshotProps = screenshotProps;
                }
                GUICreateIssueMarkup.Instance.Open(openData);
            };
            if (MarkerBackgroundIsTexture(vimMarker))
            {
                Action<ResultInfo, string> OnDownloadImageSakeTaskFinished = (result, path) =>
                {
                    // An empty or null path ends the flow silently and no edit window opens.
                    if (!string.IsNullOrEmpty(path))
                    {
                        Action<Texture> OnTextureLoaded = (texture) =>
                        {
                            // A loaded texture that is not a Texture2D arrives as null: the edit
                            // window still opens, and restore skips UnUse.
                            if (texture != null)
                            {
                                OpenEditGui(texture as Texture2D);
                            }
                        };
                        ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, OnTextureLoaded);
                    }
                };
                vim.Marker.api.RequestSnapshot(vimMarker, false, OnDownloadImageSakeTaskFinished, null);
            }
            else
            {
                Debug.LogError("issue does not have a screenshot to show markups on");
            }

            // Runs right away, before the snapshot download completes.
            RefreshView();
        }

        /// <summary>
        /// Edits a texture pasted into chat in crop mode. Either outcome reopens the tracker, then
        /// reports back: true with the result texture on finish, false with null on reject.
        /// </summary>
        public void HandleTexturePastedInChat(ChatMessageController.PasteTextureData pastedData)
        {
            if (!issueTracker.Visible || guiMarkers.selectedMarker == null)
            {
                return;
            }
            CloseIssueTracker();
            Action restore = () => {
                OpenIssueTracker();
                RefreshMarkups();
            };
            Action<GUICreateIssueMarkup.ReturnData> OnCreateIssueFinished = (fdata) => {
                restore();
                pastedData.whenEditFinished(true, fdata.screenShotTexture);
            };
            Action OnCreateIssueRejected = () => {
                restore();
                pastedData.whenEditFinished(false, null);
            };

            var openData = new GUICreateIssueMarkup.OpenData(GUICreateIssueMarkup.OpenData.Mode.eEDIT, OnCreateIssueFinished, OnCreateIssueRejected) {
                texture = pastedData.pastedTexture,
                cropMode = true
            };

            GUICreateIssueMarkup.Instance.Open(openData);            
        }

        private bool MarkerBackgroundIsTexture(vim.Marker mrk)
        {
            // Accepts null, so callers can pass the selected marker without checking it first.
            return (mrk != null && mrk.snapshot != null);
        }

        /// <summary>
        /// Does nothing while the tracker is hidden.
        /// </summary>
        public void ToggleIssueTrackerFullScreen()
        {
            if (issueTracker.Visible)
            {
                if (IsFullscreen)
                {
                    ShowNormalView(true);
                }
                else
                {
                    ShowFullScreenView(true);
                }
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
        /// IsFullscreen reads the toolbar's visibility, so it is set first; RefreshView and
        /// RefreshLayout then read the new state.
        /// </summary>
        private void ToggleFullscreen(bool fullscreen, bool withIssueTracker)
        {
            fullscreenToolbar.Visible = fullscreen;
            if (withIssueTracker)
            {
                issueTracker.ToggleFullScreen(fullscreen);
            }
            RefreshView();
            RefreshLayout();
        }


        protected override bool HideInOriginalState
        {
            get
            {
                return true;
            }
        }

        
        /// <summary>
        /// Reopens only on the transition from minimized to shown, and not while Open is already
        /// running. With no 3D scene, Open receives true and opens the issue tracker as well.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            bool wasMinimized = Minimized;
            RefreshVisibility(to);

            if (wasMinimized != Minimized && !Minimized && !opening)
            {
                bool drawSnapshot = SceneBuilder2.Instance == null;
                Open(drawSnapshot);
            }
        }

        void RefreshVisibility(ScreensEnum screen)
        {
            // Message and modal boxes leave the screen as it is, and the view is not refreshed.
            if (screen == ScreensEnum.MEASSAGE_BOX || screen == ScreensEnum.MODAL_BOX)
            {
                return;
            }
            // Progress and modal screens minimize after a 0.3-second delay; a later call restarts
            // that delay rather than adding a second coroutine.
            if (screen == ScreensEnum.PROGRESS_SCREEN || screen == ScreensEnum.MODAL_SCREEN)
            {
                if (minimizeEnumerator != null)
                {
                    StopCoroutine(minimizeEnumerator);
                }
                minimizeEnumerator = MinimizeWithDelay(0.3f);
                StartCoroutine(minimizeEnumerator);
            }
            else
            {
                // Any other screen cancels a pending delayed minimize and decides at once: only
                // the scene screen stays shown, and minimizing also closes the preview.
                if (minimizeEnumerator != null)
                {
                    StopCoroutine(minimizeEnumerator);
                    minimizeEnumerator = null;
                }

                Minimized = (screen != ScreensEnum.SCENE_SCREEN);
                if (Minimized)
                {
                    CloseSnapshotMarkups();
                }
            }
            RefreshView();
        }

        void RefreshView()
        {
            // Editing needs a visible screen, a selected marker that has a snapshot, and markers
            // enabled in the markers module.
            editMarkup.setEnabled(
                !Minimized
                && guiMarkers.selectedVimMarker != null
                && MarkerBackgroundIsTexture(guiMarkers.selectedVimMarker)
                && markers2.IsMarkersEnabled());

            markupToolbar.setEnabled(
                !Minimized
                && issueTracker.Visible
                && issueModes.current == ToggleIssueModes.Mode.ModeMarkup
                && !IsFullscreen);

            // Common content shows only when nothing else covers it: tracker hidden, not
            // fullscreen, and the markup window closed.
            commonContent.setEnabled(
                !Minimized
                && !issueTracker.Visible
                && !IsFullscreen
                && !GUICreateIssueMarkup.Instance.Visible);

            if (!Minimized)
            {
                fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
            }
        }

        /// <summary>
        /// The coroutine started for progress and modal screens; it is stopped and cleared when the
        /// state moves to any other screen.
        /// </summary>
        IEnumerator minimizeEnumerator;

        /// <summary>
        /// On a successful load the tracker's close handler runs and the screen opens without it;
        /// otherwise the tracker opens on the selected issue or its empty view.
        /// </summary>
        public static void Load3d()
        {
            Action<bool> OnFinish = (isLoaded) => {
                if (isLoaded)
                {
                    IssueTrackerScreen.Instance.CallCloseOnHandler();
                    SceneScreen.Instance.Open(false);
                }
                else
                {
                    IssueTrackerScreen.Instance.OpenOnSelectedIssueOrEmptyView();
                }
            };
            LoadTheSceneIfNotLoaded(OnFinish);
        }

        /// <summary>
        /// onFinish may be null and receives whether a scene builder exists when loading ends. With
        /// no scene and no loaded project, nothing runs and onFinish is not called.
        /// </summary>
        public static void LoadTheSceneIfNotLoaded(Action<bool> onFinish)
        {
            Action callOnFinish = () => { if (onFinish != null) onFinish(SceneBuilder2.Instance != null); };

            Action final = () => {
                bool sceneIsAlreadyLoaded = SceneBuilder2.Instance != null;
                if (!sceneIsAlreadyLoaded)
                { 
                    callOnFinish(); 
                }
                else
                {
                    // The navigation-mode prompt appears only when the setting asks for it, on
                    // non-mobile platforms, and when VR is not forced; the result is reported
                    // after that screen finishes.
                    bool askUser = SettingsService.Instance.CurrentSettings.ShowNavigationModeOn3D && !Application.isMobilePlatform && !VRManager.VRForced;
                    if (askUser)
                    {
                        SelectNavigationModeScreen.Instance.onFinish += () => { callOnFinish(); };
                        Features.Instance.CurrentState = ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN;
                    }
                    else
                    {
                        callOnFinish();
                    }
                }
            };
            if (SceneBuilder2.Instance == null)
            {
                var lp = LoadedProject.Instance;
                if (lp != null)
                {
                    // Cancellation flag shared through closures: the loader polls the delegate,
                    // and the cancel handler makes it non-null.
                    object cancelObject = null;
                    Func<bool> cancelationRequestedDelegate = () => {
                        return cancelObject != null;
                    };
                    IEnumerable<float> sceneLoader = ProjectOpener.LoadScene(lp, cancelationRequestedDelegate);
                    ProgressScreen.OperationName = UserText.OpeningScene;
                    string message = UserText.progressBarProjectLoading;
                    // Fills the message's format slot with an ellipsis.
                    message = string.Format(message, "...");
                    ProgressScreen.Information = message;
                    Action OnLOadingFinish = () => {
                        Debug.LogWarning("finish scene load");
                        // An error box the load showed stays until the user closes it.
                        if (Features.Instance.CurrentState == ScreensEnum.MEASSAGE_BOX)
                        {
                            ProjectOpener.Instance.StartCoroutine(ProjectOpener.AfterMessageBox(final));
                            return;
                        }
                        // The state is reverted before final, so any navigation-mode state that
                        // final sets applies on top of the reverted one.
                        Features.Instance.RevertState();
                        final();
                    };
                    Func<MessageBoxWindow.UserDecisionEnum, bool> OnCancelRequested = (result) => {
                        if (cancelObject == null)
                        {
                            cancelObject = new object();
                        }
                        return false;
                    };
                    ProgressScreen.Run(sceneLoader, OnCancelRequested, OnLOadingFinish, true);
                }
            } else {
                final();
            }
        }

        /// <summary>
        /// Runs only while a scene is loaded. Clipping is disabled and the scene closed; a reload
        /// starts only if the project has a viewer scene and the opener is not busy.
        /// </summary>
        private void Instance_Prj4_ChangedViewerScene()
        {
            if (SceneBuilder2.Instance == null)
            {
                return;
            }

            SceneBuilder2.Instance.DisableClipping(false);
            SceneBuilder2.Instance.Close();
            if (LoadedProject.Instance != null && LoadedProject.Instance.Prj4_IsExistViewerScene()
                && !ProjectOpener.Instance.Buzy)
            {
                LoadTheSceneIfNotLoaded(null);
            }
        }
    }
}
