/*
 * Full-screen player for one video track chosen from the video tracks gallery. Setting
 * VisualizedModelId switches the application to this screen. When the show animation ends, Refresh
 * saves the camera, loads the track, moves the camera to its first frame and updates the title,
 * timers and navigation buttons. Playback runs through TrackingPresenter, to which the screen
 * connects as a player: SetPlay loads frames asynchronously on first play and then raises OnPlay
 * or OnPause, while PlaybackTime, RemainTime and OnPlayFinished report back. Leaving through Done,
 * Gallery or the scene button calls Restore, which stops playback, raises OnClose and puts the
 * camera back as it was before the first Refresh.
 */
namespace ui.screens.gallery.mvc
{
    using System;
    
    using UnityEngine;

    using iGUI;

    using ui.common;

    using vim;
    using LitJson;
    using static vim.Marker;
    using ralveto;

    using aux;
    using application.logic;
    using Vector3 = UnityEngine.Vector3;

    public sealed class VideoTrackFullViewScreen : ui.common.Screen, TrackingViewPlayer
    {
        [SerializeField]
        private iGUIElement container;

        [SerializeField]
        private iGUIElement containerToDisableOnPlay;

        [SerializeField]
        private Area clickArea;

        [SerializeField]
        private iGUILabel playbackTimer;

        [SerializeField]
        private iGUILabel remainTimer;

        [SerializeField]
        private Element labelTitle;

        [SerializeField]
        private Element bigPlayButton;

        [SerializeField]
        private ToggleButton smallPlayPauseButton;

        [SerializeField]
        private Element doneButton;

        [SerializeField]
        private Element exportButton;

        [SerializeField]
        private Element deleteButton;

        [SerializeField]
        public Element galleryButton;

        [SerializeField]
        private iGUIElementController sliderStyle;

        [SerializeField]
        private iGUIFloatHorizontalSlider slider;

        [SerializeField]
        public Element nextButton;

        [SerializeField]
        public Element previousButton;

        [SerializeField]
        private Element progress;

        [SerializeField]
        private Element returnToScene;

        #region events

        /// <summary>
        /// Adds or removes a handler without a lock. The delegate is read, combined and written
        /// back with CompareExchange, and the loop retries whenever another thread replaced the
        /// field in between, so no concurrent change is lost.
        /// </summary>
        public event Action OnClose
        {
            add
            {
                var temp = _OnClose;
                Action tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action>(ref _OnClose, tempInAction + value, tempInAction);
                } while (temp != tempInAction);
            }
            remove
            {
                var temp = _OnClose;
                Action tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action>(ref _OnClose, tempInAction - value, tempInAction);
                } while (temp != tempInAction);
            }
        }

        /// <summary>
        /// Starts as an empty delegate so the screen can invoke it without a null check; the other
        /// backing fields do the same, except _toggleNextPrevButtonsActive.
        /// </summary>
        private Action _OnClose = () => { };


        /// <summary>
        /// Same lock-free subscription loop as OnClose, and likewise for the events below.
        /// </summary>
        public event Action OnPlay
        {
            add
            {
                var temp = _OnPlay;
                Action tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action>(ref _OnPlay, tempInAction + value, tempInAction);
                } while (temp != tempInAction);
            }
            remove
            {
                var temp = _OnPlay;
                Action tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action>(ref _OnPlay, tempInAction - value, tempInAction);
                } while (temp != tempInAction);
            }
        }

        private Action _OnPlay = () => { };


        public event Action OnStop
        {
            add
            {
                var temp = _OnStop;
                Action tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action>(ref _OnStop, tempInAction + value, tempInAction);
                } while (temp != tempInAction);
            }
            remove
            {
                var temp = _OnStop;
                Action tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action>(ref _OnStop, tempInAction - value, tempInAction);
                } while (temp != tempInAction);
            }
        }

        private Action _OnStop = () => { };


        public event Action OnPause
        {
            add
            {
                var temp = _OnPause;
                Action tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action>(ref _OnPause, tempInAction + value, tempInAction);
                } while (temp != tempInAction);
            }
            remove
            {
                var temp = _OnPause;
                Action tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action>(ref _OnPause, tempInAction - value, tempInAction);
                } while (temp != tempInAction);
            }
        }

        private Action _OnPause = () => { };


        /// <summary>
        /// Subscribers receive the slider value chosen when a drag ends, on the same scale as
        /// PlaybackTime and RemainTime, which size the slider.
        /// </summary>
        public event Action<float> OnRewind
        {
            add
            {
                var temp = _OnRewind;
                Action<float> tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action<float>>(ref _OnRewind, tempInAction + value, tempInAction);
                } while (temp != tempInAction);
            }
            remove
            {
                var temp = _OnRewind;
                Action<float> tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action<float>>(ref _OnRewind, tempInAction - value, tempInAction);
                } while (temp != tempInAction);
            }
        }

        private Action<float> _OnRewind = (float a) => { };


        public event Action<bool> toggleNextPrevButtonsActive
        {
            add
            {
                var temp = _toggleNextPrevButtonsActive;
                Action<bool> tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action<bool>>(ref _toggleNextPrevButtonsActive, tempInAction + value, tempInAction);
                } while (temp != tempInAction);
            }
            remove
            {
                var temp = _toggleNextPrevButtonsActive;
                Action<bool> tempInAction;

                do
                {
                    tempInAction = temp;
                    temp = System.Threading.Interlocked.CompareExchange<Action<bool>>(ref _toggleNextPrevButtonsActive, tempInAction - value, tempInAction);
                } while (temp != tempInAction);
            }
        }

        /// <summary>
        /// No initializer, so this field stays null until a handler subscribes.
        /// </summary>
        private Action<bool> _toggleNextPrevButtonsActive;
        #endregion

        #region Controller
        /// <summary>
        /// Navigation and counting use the tracks gallery's controller, so previous and next follow
        /// that gallery's order and its current filter.
        /// </summary>
        private GalleryScrollView Controller
        {
            get { return Singleton<VideoTracksScreen>.Instance.Controller;  }
        }
        #endregion

        #region Visualized items

        private string _visualizedModelId;

        public string VisualizedModelId
        {
            get
            {
                return _visualizedModelId;
            }
            /// <summary>
            /// Set current visualized video track.
            /// </summary>
            set
            {
                string oldValue = _visualizedModelId;

                _visualizedModelId = value;

                // A non-empty id shows this screen. Clearing a previously set id reverts to the
                // prior state, and clearing an already empty id changes no state.
                if (!string.IsNullOrEmpty(_visualizedModelId))
                {
                    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.TRACK_FULLVIEW_SCREEN;
                }
                else
                {
                    if (!string.IsNullOrEmpty(oldValue))
                    {
                        Singleton<FeaturesController>.Instance.RevertState();
                    }
                }

                // A different track resets the statistics flag, so its first play can be counted
                // again.
                if (oldValue != _visualizedModelId)
                {
                    IsCurrentTrackConsidered = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Set once a play of the current track has been recorded in Statistics.
        /// </summary>
        private bool IsCurrentTrackConsidered { get; set; }

        private void OnAnimationFinished(bool minimized)
        {
            // Runs when the screen's show or hide animation ends: showing loads the track, and
            // hiding pauses playback and raises OnClose.
            if (!minimized)
                Refresh();
            else
                ReleaseContent();
        }

        /// <summary>
        /// Refreshes track data.
        /// </summary>
        public void Refresh()
        {
            // A hidden screen does nothing; OnAnimationFinished calls this again once the screen
            // is shown.
            if (!Visible)
                return;

            // The camera is saved only on the first Refresh of a visit. Stepping between tracks
            // therefore keeps the position from before the full view opened, and Restore clears
            // the flag.
            if (!haveSavedCameraPos)
                SaveCamera();

            // Pauses any running playback and raises OnClose before the new track is looked up.
            ReleaseContent();
            InitMovie(VisualizedModelId);

            // Playback starts at zero and the remaining time is the track length in whole seconds,
            // e.g. 125400 ms gives 125. PlaybackTime must be set first, because the RemainTime
            // setter sizes the slider from playbackTime plus the remaining value.
            PlaybackTime = 0;
            if (currentTrack != null)
            {
                RemainTime = (int)(0.001 * currentTrack.body.DurationMS);
            }
            bigPlayButton.setEnabled(true);

            // Previous is passive at the first position or when the id is not found (index -1).
            // Next is passive at the last position, e.g. index 4 when 5 elements pass the filter.
            var index = Controller.Index(VisualizedModelId);
            previousButton.Passive = (index <= 0);
            nextButton.Passive = (index >= Controller.NumberOfFilterPassedElements - 1);

            var numberof = (Controller.WasFilterApplied)
                           ? UserText.NumberOfFilteredItems
                           : UserText.NumberOf;

            // The counter is one-based, so index 2 of 7 elements reads as item 3 of 7.
            string time = string.Format(numberof, index + 1, Controller.NumberOfFilterPassedElements);
            // The title uses the last element of the track's path, falling back to the raw id when
            // no track was found.
            string title = currentTrack != null
                ? currentTrack.path[currentTrack.path.Count - 1]
                : VisualizedModelId;

            labelTitle.Title = title + " - " + time;

            RefreshDeleteAccess();
            container.refreshRect();

            // A non-empty id that the controller cannot locate triggers a rebuild of the gallery.
            if (!string.IsNullOrEmpty(VisualizedModelId) && index < 0)
            {
                Controller.Rebuild();
            }
        }

        private void RefreshDeleteAccess()
        {
            // Delete is blocked whenever the loaded project does not allow deleting tracks; this
            // also runs when marker permissions change.
            deleteButton.Blocked = !LoadedProject.IsProjectOperationEnabled(OP.DELETE_TRACK);
        }

        /// <summary>
        /// Track found by the last InitMovie that reached the project lookup; null when the id
        /// matched no track.
        /// </summary>
        ralveto.Project.Track currentTrack;

        /// <summary>
        /// Camera state captured by SaveCamera before the full view moves the camera, and put back
        /// by RestoreCamera.
        /// </summary>
        bool haveSavedCameraPos;
        Vector3 cameraPos;
        Vector3 cameraUp;
        Vector3 cameraForward;
        float cameraFOV;

        /// <summary>
        /// Returns whether a track was found. A failure while parsing or applying the first frame
        /// is only logged and does not change the result.
        /// </summary>
        bool InitMovie(string id)
        {
            var project = LoadedProject.Instance;
            if (project == null)
                return false;

            // The connection is made before the lookup, so the presenter is attached even when the
            // id matches no track.
            Singleton<TrackingPresenter>.Instance.ConnectPlayer(this);

            currentTrack = project.Prj4_GetTrack(id, null);

            try
            {
                if (currentTrack != null)
                {
                    if (currentTrack.body.FirstFrame != null)
                    {
                        // The first frame is stored as JSON; its numeric fields are cast to float
                        // to build the camera vectors.
                        var firstFrame = JsonMapper.ToObject<FrameJson>(currentTrack.body.FirstFrame);
                        Frame frame = new Frame(
                            firstFrame.timer,
                            new Vector3((float)firstFrame.camX, (float)firstFrame.camY, (float)firstFrame.camZ),
                            new Vector3((float)firstFrame.upX, (float)firstFrame.upY, (float)firstFrame.upZ),
                            new Vector3((float)firstFrame.forwardX, (float)firstFrame.forwardY, (float)firstFrame.forwardZ),
                            (float)firstFrame.fov);

                        // Fly mode is switched on before the camera is moved to the frame's
                        // position.
                        Singleton<FeaturesHlp>.Instance.FlyMode = true;

                        // A non-positive FOV, or a missing camera, leaves the current field of
                        // view unchanged.
                        if (frame.FOV > 0 && Singleton<AdvancedCamera>.Instance.controlledCamera != null)
                        {
                            Singleton<AdvancedCamera>.Instance.controlledCamera.fieldOfView = frame.FOV;
                        }
                        UnityHelpers.SetCameraTransformation(frame.CamPos, frame.Forward, frame.Up, false);
                    }
                }
            }
            catch (Exception err)
            {
                UnityEngine.Debug.LogException(err);
            }

            return currentTrack != null;
        }

        protected override void Start()
        {
            base.Start();

            // The hook-ups below are made in Start and none are removed here.
            AnimationFinished += OnAnimationFinished;

            smallPlayPauseButton.clickCallback += ChangePlayPause;
            bigPlayButton.clickCallback += ChangePlayPause;

            doneButton.clickCallback += OnDoneClick;
            galleryButton.clickCallback += OnGalleryClick;
            deleteButton.clickCallback += OnDeleteClick;
            exportButton.clickCallback += OnExportClick;

            Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshDeleteAccess;

            // Disabling the screen's holder detaches it from the presenter.
            Holder.disableCallback += (e) =>
                {
                    Singleton<TrackingPresenter>.Instance.DisconnectPlayer();
                };

            slider.dragEndCallback += OnDragEnd;

            clickArea.clickCallback += HandleAreaClickCallback;

            returnToScene.clickCallback += ReturnToScene;

            // The new id goes through the VisualizedModelId setter before Refresh redraws the
            // screen.
            previousButton.clickCallback += () =>
            {
                VisualizedModelId = Controller.PreviuosId(VisualizedModelId);
                Refresh();
            };

            nextButton.clickCallback += () =>
            {
                VisualizedModelId = Controller.NextId(VisualizedModelId);
                Refresh();
            };

            // Keeps the counter and navigation buttons current when the gallery grows while this
            // screen is visible. Here the title shows the id rather than the track name, and Next
            // is also passive when the current id is not found.
            Controller.OnElementWasAdded += (model) =>
            {
                if (!this.Visible) return;

                var index = Controller.Index(VisualizedModelId);
                previousButton.Passive = (index <= 0);
                nextButton.Passive = (index < 0 || index >= Controller.NumberOfFilterPassedElements - 1);
                var numberof = (Controller.WasFilterApplied)
                            ? UserText.NumberOfFilteredItems
                            : UserText.NumberOf;
                string time = string.Format(numberof, index + 1, Controller.NumberOfFilterPassedElements);
                labelTitle.Title = VisualizedModelId + "   " + time;
            };

            // When the shown track is about to be removed, the screen moves to the next track, or
            // to the previous one if there is no next. If neither exists, the id becomes empty and
            // the setter reverts to the previous state.
            Controller.OnElementWillRemoved += (model) =>
            {
                if (!this.Visible || model == null || model.Id != this.VisualizedModelId) return;

                var newId = Controller.NextId(model.Id);
                if (string.IsNullOrEmpty(newId))
                {
                    newId = Controller.PreviuosId(model.Id);
                }
                VisualizedModelId = newId;
                Refresh();
            };
        }

        private void HandleAreaClickCallback()
        {
            // While playing, a click toggles the overlay controls; when not playing, the click
            // area is switched off.
            if (isPlaying)
            {
                containerToDisableOnPlay.setEnabled(!containerToDisableOnPlay.enabled);
            }
            else
            {
                Debug.LogError("this shouldn't happen");
                clickArea.setEnabled(false);
            }
        }

        private void OnDeleteClick()
        {
            // Runs after the confirmation box closes; the element leaves the gallery only after
            // the model reports a successful delete.
            Action<bool> action = delegate(bool wasApproved)
            {
                if (!wasApproved) return;

                var model = Controller.Find(VisualizedModelId) as VideoTrackElementModel;

                if (model == null)
                {
                    Debug.LogWarningFormat("Can't find model #{0} in video track gallery", VisualizedModelId);
                }

                if (model == null || !model.Delete())
                {
                    return;
                }

                Controller.RemoveElement(model);
            };

            Singleton<MessageBoxWindow>.Instance.ShowConfirmation(UserText.reallyDelete, action);
        }

        private void OnExportClick()
        {
            var model = Controller.Find(VisualizedModelId) as VideoTrackElementModel;

            if (model == null)
            {
                Debug.LogWarningFormat("Can't find model #{0} in video track gallery", VisualizedModelId);
            }

            if (model == null)
            {
                return;
            }

            model.Export();
        }

        /// <summary>
        /// Saves, through a save dialog, the movie currently held by TrackingPresenter rather than
        /// looking up the shown track. finishAction runs after a cancelled save or a valid path,
        /// but not when the chosen path is invalid.
        /// </summary>
        public void Export(Action finishAction)
        {
            Action<FileSystem.FileManager.Result> finishCallBack = delegate(FileSystem.FileManager.Result result)
            {
                Debug.Log(String.Format("export movie: {0}, path: {1}", result.Ok, result.FullPath));
                if (result.Ok)
                {
                    bool isValid = ProjectHelper.IsValidPath(result.FullPath);
                    if (!isValid)
                    {
                        UnityEngine.Debug.Log("Invalid input path: " + result.FullPath);
                        return;
                    }

                    TrackingModel model = Singleton<TrackingPresenter>.Instance.Model;
                    Singleton<VideoTrackExporter>.Instance.AddMovie2Export(result.FullPath, model);
                }
            
                if (finishAction != null)
                    finishAction();
            };

            // Adapts the dialog's approved flag and path to the FileManager.Result form that
            // finishCallBack expects.
            Action<bool, string> dialogCallBack = (state, fullPath) =>
            {
                    var r = new FileSystem.FileManager.Result();
                    r.Ok = state;
                    r.FullPath = fullPath;
                    finishCallBack(r);
                };

            string defaultName = VisualizedModelId;

            string ext;
            // The macOS player gets a semicolon-separated extension list; other platforms get a
            // description|pattern filter string.
            if (Application.platform == RuntimePlatform.OSXPlayer)
            {
                ext = "avi;mov";
            }

            else
            {
                ext = @"MOV|*.mov|AVI|*.avi||";
            }

            NativeDialogs.OpenSaveVideoDialog(dialogCallBack, defaultName, ext, "mov");
        }

        /// <summary>
        /// Done returns to whatever state preceded this screen.
        /// </summary>
        private void OnDoneClick()
        {
            Restore();
            Singleton<FeaturesController>.Instance.RevertState();
        }

        private void OnGalleryClick()
        {
            Restore();
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.TRACKS_GALLERY_SCREEN;
        }

        private void ReturnToScene()
        {
            Restore();
            FeaturesController fsmc = Singleton<FeaturesController>.Instance;
            fsmc.CurrentState = ScreensEnum.SCENE_SCREEN;
        }

        /// <summary>
        /// Shared exit step: stops playback, puts the camera back and clears the saved flag so the
        /// next visit saves afresh. It then focuses the gallery on the track that was shown.
        /// </summary>
        private void Restore()
        {
            ReleaseContent();
            RestoreCamera();

            haveSavedCameraPos = false;

            if (!string.IsNullOrEmpty(VisualizedModelId))
            {
                Controller.FocusedItem = Controller.Find(VisualizedModelId);
            }
        }

        /// <summary>
        /// Captures position, orientation and field of view of the controlled camera for
        /// RestoreCamera.
        /// </summary>
        private void SaveCamera()
        {
            var adCam = Singleton<AdvancedCamera>.Instance;
            var uCam = adCam.controlledCamera;

            cameraPos = uCam.transform.position;
            cameraUp = uCam.transform.up;
            cameraForward = uCam.transform.forward; 
            cameraFOV = uCam.fieldOfView;

            haveSavedCameraPos = true;
        }

        private void RestoreCamera()
        {
            // Nothing is restored unless SaveCamera ran during this visit. The FOV is set only
            // when the Unity camera still exists, but the transform is applied either way.
            if (haveSavedCameraPos)
            {
                var adCam = Singleton<AdvancedCamera>.Instance;
                var uCam = adCam.controlledCamera;
                if (uCam)
                {
                    uCam.fieldOfView = cameraFOV;
                }
                UnityHelpers.SetCameraTransformation(cameraPos, cameraForward, cameraUp, false);
            }
        }

        /// <summary>
        /// While frames load (passive true), the progress indicator shows, the big play button
        /// hides and the other controls ignore input; false reverses each of these.
        /// </summary>
        void ToggleControlsPassive(bool passive)
        {
            this.progress.setEnabled(passive);
            bigPlayButton.setEnabled(!passive);
            smallPlayPauseButton.Passive = passive;
            doneButton.Passive = passive;
            exportButton.Passive = passive;
            deleteButton.Passive = passive;
            galleryButton.Passive = passive;
            sliderStyle.Passive = passive;
            slider.passive = passive;
            this.progress.container.refreshRect();
        }

        private bool isPlaying = false;
        public bool Play
        {
            get
            {
                return isPlaying;
            }
            set
            {
                // Turning playback on hides the big play button; turning it off leaves it as it
                // is, and OnPlayFinished or Refresh show it again.
                if (value)
                {
                    bigPlayButton.setEnabled(false);
                }

                // Each track adds at most one PlayVideoTrack statistic until VisualizedModelId
                // changes and clears the flag.
                if (Play && !IsCurrentTrackConsidered)
                {
                    IsCurrentTrackConsidered = true;
                    Statistics.AddStat(StatActionType.PlayVideoTrack);
                }

                smallPlayPauseButton.CurrentState = (value) ? 1 : 0;
                deleteButton.Passive = value;
                exportButton.Passive = value;
                isPlaying = value;

                // The click area is enabled only during playback, which HandleAreaClickCallback
                // relies on.
                clickArea.setEnabled(value);
            }
        }

        private void LoadVideo(ralveto.Project.Track present, Action onFinish)
        {
            var tracking = Singleton<TrackingPresenter>.Instance;
            // A model whose Name matches the track's last path element is reused; otherwise a new
            // one replaces the presenter's model.
            var needReload = (tracking.Model == null 
                || tracking.Model.Name != present.path[present.path.Count - 1]);
            if (needReload)
            {
                tracking.Model = new TrackingModelImplementation(present);
            }
          
            if (tracking.Model == null) return;

            // Controls stay passive until the asynchronous load calls onFinish.
            ToggleControlsPassive(true);
            tracking.Model.SetFramesAcync(present, onFinish);
        }

        public void SetPlay(bool value)
        {
            if (currentTrack == null)
            {
                return;
            }

            var model = Singleton<TrackingPresenter>.Instance.Model;

            // Starting playback needs a loaded model for this track, so a load starts first;
            // pausing never loads.
            if (value
                && (model == null || !model.isLoaded
                    || model.Name != currentTrack.path[currentTrack.path.Count - 1]))
            {
                // After loading, the controls come back and SetPlay runs again. On that second
                // call the model is loaded and named for the track, so it takes the else branch.
                // If loading failed, playback stays off.
                Action onFinish = () =>
                {
                    ToggleControlsPassive(false);
                    if (Singleton<TrackingPresenter>.Instance.Model != null
                        && Singleton<TrackingPresenter>.Instance.Model.isLoaded)
                    {
                        SetPlay(value);
                    }
                };

                LoadVideo(currentTrack, onFinish);
            }
            else
            {
                this.Play = value;

                // The overlay controls hide while playing and return on pause; subscribers are
                // told through OnPlay or OnPause.
                if (value)
                {
                    containerToDisableOnPlay.setEnabled(false);
                    _OnPlay();
                }
                else
                {
                    containerToDisableOnPlay.setEnabled(true);
                    _OnPause();
                }
            }
        }

        
        private void ChangePlayPause()
        {
            // Both play buttons toggle from the current playing state.
            SetPlay(!isPlaying);
        }

        #region release content
        /// <summary>
        /// Resets the small button, pauses a running track and tells subscribers the content is
        /// closed.
        /// </summary>
        private void ReleaseContent()
        {
            smallPlayPauseButton.CurrentState = 0;
            if (isPlaying) SetPlay(false);
            _OnClose();
        }
        #endregion

        double playbackTime = 0;
        /// <summary>
        /// Setting it updates the elapsed label and moves the slider knob.
        /// </summary>
        public double PlaybackTime
        {
            get
            {
                return playbackTime;
            }
            set
            {
                playbackTime = value;

                if (playbackTimer != null)
                {
                    playbackTimer.label.text = TypeHelper.FormatDuration(playbackTime);
                }

                if (slider != null)
                {
                    slider.setValue((float)value);
                    slider.refreshRect();
                }
            }
        }

        private double remainTime = 0;
        public double RemainTime
        {
            get
            {
                return remainTime;
            }
            set
            {
                remainTime = value;

                if (remainTimer != null)
                {
                    remainTimer.label.text = TypeHelper.FormatDuration(remainTime);
                }

                if (slider != null)
                {
                    // The slider maximum is elapsed plus remaining time, with a floor of 1. For
                    // example, 30 elapsed and 95 remaining gives 125, and a zero-length track
                    // still gets a range of 1.
                    slider.allowedMax = (float)Math.Max(1, playbackTime + value);
                    slider.max = slider.allowedMax;
                }
            }
        }

        /// <summary>
        /// Shows the big play button and the overlay controls again.
        /// </summary>
        public void OnPlayFinished()
        {
            bigPlayButton.setEnabled(true);
            containerToDisableOnPlay.setEnabled(true);
        }

        private void OnDragEnd(iGUIElement caller)
        {
            // The chosen slider value goes to every OnRewind subscriber.
            Action<float> seek = _OnRewind;
            if (seek != null)
            {
                seek(slider.newValue);
            }
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Message, modal and progress screens open over this one and leave it as it is. Any
            // other target minimizes it, and switching to its own state shows it.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            if (to == ScreensEnum.PROGRESS_SCREEN)
                return;

            Minimized = to != ScreensEnum.TRACK_FULLVIEW_SCREEN;
        }
    }
}
