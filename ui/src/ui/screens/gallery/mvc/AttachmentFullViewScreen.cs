/*
 * Full-screen viewer for one image attachment taken from the attachments gallery controller,
 * chosen by VisualizedModelId. Setting a non-empty id switches the app to the full-view state, and
 * clearing it reverts the state. Refresh looks the model up, fills the title and counter, and asks
 * the model for the full image asynchronously. Back and next step to the nearest image and skip
 * PDFs. While visible, the screen follows additions to and removals from the controller. Gestures
 * and the zoom buttons work only while two flags are both true: the screen is visible, and an
 * image has loaded.
 */
using iGUI;
using ui.common;
using application.logic;
using ui.screens.gallery;
using UnityEngine;
using Screen = ui.common.Screen;

namespace ui.screens.gallery.mvc {
    public sealed class AttachmentFullViewScreen : Screen {
        public static AttachmentFullViewScreen Instance { get { return aux.Singleton<AttachmentFullViewScreen>.Instance; } }
        #region Inspector-Constants
        [SerializeField]
        Area
            backButton, nextButton;
        [SerializeField]
        Element
            titleElement, numberElement;
        [SerializeField]
        iGUIImage fullViewImage;

        [SerializeField]
        Area export, backToGallery, toMarker;
        [SerializeField]
        Element progressFullView;

        [SerializeField]
        GUIGesturesHandler guiBlockers;
        [SerializeField]
        GestureSystem gestureSystem;
        [SerializeField]
        ImageGestureHandler imgGestures;
        /// <summary>
        /// COUNT is not a flag; it sizes the flag set.
        /// </summary>
        enum eGestureEnableFlags : int { SelfVisible, ImgLoaded, COUNT };
        /// <summary>
        /// The combined state is true only when every flag is set, and each change of that state
        /// switches gestureSystem on or off.
        /// </summary>
        FlagsAllTrue gestureEnableFlags;

        [SerializeField]
        Element zoomIn;
        [SerializeField]
        Element fitToScreen;
        [SerializeField]
        Element zoomOut;
        #endregion

        string _visualizedModelId;

        #region Properties
        public string VisualizedModelId {
            get {
                return _visualizedModelId;
            }
            set {
                // The previous id is kept so that clearing an id that was already empty does not
                // revert the state a second time.
                string idTmp = _visualizedModelId;
                _visualizedModelId = value;

                if (!string.IsNullOrEmpty(_visualizedModelId)) {
                    FeaturesController.Instance.CurrentState = ScreensEnum.ATTACHMENT_FULL_VIEW;
                }
                else if (!string.IsNullOrEmpty(idTmp)) {
                    FeaturesController.Instance.RevertState();
                }
            }
        }

        GalleryScrollView Controller {
            get { return AttachmentsScreen.Instance.Controller; }
        }
        #endregion

        #region LifeCycle
        protected override void Awake() {
            base.Awake();

            zoomIn.clickCallback += ZoomIn;
            fitToScreen.clickCallback += FitToScreen;
            zoomOut.clickCallback += ZoomOut;

            gestureSystem.Refresh(new System.Collections.Generic.List<IGestureHandler>() { imgGestures, guiBlockers });
            gestureEnableFlags = new FlagsAllTrue((int)eGestureEnableFlags.COUNT);
            // Both flags start false, so gestures stay off until the screen is shown and a texture
            // arrives.
            gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, false, false);
            gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false, false);
            gestureEnableFlags.OnStateChanged += (state) => {
                gestureSystem.SetActive(state);
            };

            AnimationFinished += OnAnimationFinished;
        }

        protected override void Start() {
            base.Start();

            // Export is delegated to the model, and an id that does not resolve to an attachment
            // is ignored.
            export.clickCallback += () => {
                var item = Controller.Find(VisualizedModelId) as AttachmentModel;
                if (item == null) {
                    return;
                }
                item.Export();             
            };

            backButton.clickCallback += () => {
                VisualizedModelId = PreviousClosestImage(VisualizedModelId);
                Refresh();
            };

            nextButton.clickCallback += () => {
                VisualizedModelId = NextClosestImage(VisualizedModelId);
                Refresh();
            };

            toMarker.clickCallback += GoToMarker;
            backToGallery.clickCallback += () => {
                // The item on show becomes the gallery's focused item before the state switches
                // back to the gallery.
                if (!string.IsNullOrEmpty(VisualizedModelId)) {
                    Controller.FocusedItem = Controller.Find(VisualizedModelId);
                }
                FeaturesController.Instance.CurrentState = ScreensEnum.ATTACHMENTS_GALLERY_SCREEN;
            };

            // While visible, a re-added item that is on show reloads fully. Any other addition
            // changes only the counter and the state of the neighbour buttons.
            Controller.OnElementWasAdded += (model) => {
                if (!Visible) {
                    return;
                }

                if (model.Id == VisualizedModelId) {
                    Refresh();
                }
                else {
                    var index = Controller.Index(VisualizedModelId);
                    if (index >= 0) {
                        RefreshNavigation(index);
                    }
                }
            };

            // When the item on show is about to be removed, the view moves to the next image, or
            // to the previous one if there is no next.
            Controller.OnElementWillRemoved += (GalleryElementModel model) => {
                if (!Visible || model == null || model.Id != VisualizedModelId ) {
                    return;
                }

                var nextId = NextClosestImage(model.Id);
                if (string.IsNullOrEmpty(nextId)) {
                    nextId = PreviousClosestImage(model.Id);
                }
                VisualizedModelId = nextId;
                Refresh();
            };
        }

        #endregion

        /// <summary>
        /// Finishing the show animation loads the image, and finishing the minimize animation hands
        /// the texture back to the cache.
        /// </summary>
        void OnAnimationFinished(bool minimized) {
            if (!minimized) {
                Refresh();
            }
            else {
                ReleaseContent();
            }
        }

        /// <summary>
        /// Opens the scene with its issue tracker, marks this attachment for selection in the
        /// marker chat and navigates to its marker. Does nothing when the id, the model or the
        /// marker is missing.
        /// </summary>
        void GoToMarker() {
            if (string.IsNullOrEmpty(VisualizedModelId)) {
                return;
            }

            AttachmentModel item = Controller.Find(VisualizedModelId) as AttachmentModel;
            if (item == null) {
                return;
            }

            var marker = AttachmentsStorage.Instance.GetMarker(item.Attachment);
            if (marker == null) {
                return;
            }

            SceneScreen.Instance.OpenWithIssueTracker();
            GUIMarkerChat.attachToSelect = item.Attachment;
            Markers2.Instance.ToMarkerFromGallery(marker);
        }

        /// <summary>
        /// Navigation predicate: only attachment models that are not PDFs count, so back and next
        /// skip PDFs and other element types.
        /// </summary>
        bool IsImage(GalleryElementModel model) {
            AttachmentModel image = model as AttachmentModel;
            if (image == null) {
                return false;
            }
            return image.IsImage;
        }

        string NextClosestImage(string id) {
            return Controller.NextId(id, IsImage);
        }

        string PreviousClosestImage(string id) {
            return Controller.PreviuosId(id, IsImage);
        }

        #region API
        void Refresh() {
            // Clearing the image-loaded flag first disables gestures while the new texture loads.
            gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false, false);
            AttachmentModel item = Controller.Find(VisualizedModelId) as AttachmentModel;
            if (item != null) {
                var index = Controller.Index(VisualizedModelId);

                titleElement.Title = item.Title;
                RefreshNavigation(index);

                // The previous texture goes back to the cache before the next one is requested.
                ReleaseContent();
                // Export stays blocked and the spinner stays shown until the answer arrives, even
                // if the answer carries no texture.
                export.Blocked = true;

                progressFullView.setEnabled(true);

                // On success the image is sized to the texture's pixel dimensions and fitted to
                // the screen. A null texture leaves the image empty and gestures off.
                System.Action<Texture> answer = (texture) => {
                    export.Blocked = false;
                    progressFullView.setEnabled(false);
                    if (texture == null) {
                        return;
                    }
                    gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, true, false);
                    fullViewImage.setWidth(texture.width);
                    fullViewImage.setHeight(texture.height);
                    fullViewImage.image = texture;
                    imgGestures.FitHandler();
                };
                item.RequestImage(false, answer);
            }
            else {
                // An id that no longer resolves shows the empty state, and if that id was
                // non-empty the controller is asked to rebuild.
                titleElement.Title = aux.UserText.YouDontSelectAnyAttachment;
                numberElement.Title = string.Format(aux.UserText.NumberOf, 0, 0);

                backButton.Passive = true;
                nextButton.Passive = true;
                export.Blocked = true;
                
                if (!string.IsNullOrEmpty(VisualizedModelId)) {
                    Controller.Rebuild();
                }
            }
        }

        void ReleaseContent() {
            aux.TextureCache.UnuseTexture(fullViewImage);
        }

        /// <summary>
        /// index is zero-based among filter-passed elements. For example, with 5 elements, index 2
        /// shows position 3 of 5 and enables both buttons, index 0 disables back, and index 4
        /// disables next. A negative index shows 0 of 0.
        /// </summary>
        void RefreshNavigation(int index) {
            if (index >= 0) {
                backButton.Passive = index <= 0;
                nextButton.Passive = index < 0 || index >= Controller.NumberOfFilterPassedElements - 1;
                var numberOfText = Controller.WasFilterApplied ? aux.UserText.NumberOfFilteredItems : aux.UserText.NumberOf;
                numberElement.Title = string.Format(numberOfText, index + 1, Controller.NumberOfFilterPassedElements);
            }
            else {
                backButton.Passive = true;
                nextButton.Passive = true;
                numberElement.Title = string.Format(aux.UserText.NumberOf, 0, 0);
            }
        }
        #endregion

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
            // Message boxes, modal boxes and the progress screen open over the viewer without
            // minimizing it. Any other state except the full view minimizes it, and the visibility
            // flag follows.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) {
                return;
            }

            if(to == ScreensEnum.PROGRESS_SCREEN) {
                return;
            }

            Minimized = to != ScreensEnum.ATTACHMENT_FULL_VIEW;
            gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, !Minimized, false);
        }

        #region Zoom
        /// <summary>
        /// Like the other zoom actions, this works only while gestures are active, that is while
        /// visible with an image loaded.
        /// </summary>
        public void ZoomIn() {
            if(gestureSystem.IsActive) {
                imgGestures.ZoomInHandler();
            }
        }

        public void ZoomOut() {
            if(gestureSystem.IsActive) {
                imgGestures.ZoomOutHandler();
            }
        }

        public void FitToScreen() {
            if(gestureSystem.IsActive) {
                imgGestures.FitHandler();
            }
        }
        #endregion
    }
}
