/*
 * Controls how the video tracks gallery screen animates, resets and minimizes as the application
 * moves between screens. It also gates group actions on the selection count and the project's
 * permissions. Quit switches the application to the track recorder screen. It sets
 * restrictStateChange around that switch, and IsLogicStateChangeValid uses the flag to refuse
 * gallery-to-fullview changes.
 */
using UnityEngine;
using System.Linq;
using application.logic;
using aux;
using ralveto;
using vim;

namespace ui.screens.gallery.mvc
{
    public sealed class VideoTracksScreen : ImageGalleryScreen
    {
        private bool restrictStateChange;
        public VideoTracksScreen()
        {
        }

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to)
        {
            // Moves into message boxes, modal boxes or the progress screen, and moves out of a
            // message box, leave the animation, reset and minimized state untouched.
            if(to == ScreensEnum.MEASSAGE_BOX|| to==ScreensEnum.MODAL_BOX)
                return;

            if(to == ScreensEnum.PROGRESS_SCREEN)
                return;

            if(from == ScreensEnum.MEASSAGE_BOX)
                return;

            if(from == ScreensEnum.TRACKS_GALLERY_SCREEN)
            {
                // Leaving the gallery for the full view scales, and leaving it for any other
                // screen uses GO_AWAY. Entering the gallery from the recorder, progress or full
                // view scales, and entering from elsewhere uses GO_AWAY.
                AnimationType = (to==ScreensEnum.TRACK_FULLVIEW_SCREEN)?AnimationEnum.SCALE:AnimationEnum.GO_AWAY;
            }else
            if(to == ScreensEnum.TRACKS_GALLERY_SCREEN)
            {
                AnimationType = (from == ScreensEnum.TRACK_RECORDER_SCREEN ||
                                 from == ScreensEnum.PROGRESS_SCREEN ||
                                 from == ScreensEnum.TRACK_FULLVIEW_SCREEN)? AnimationEnum.SCALE: AnimationEnum.GO_AWAY;
            }

            // The screen is reset only when leaving the gallery and full-view pair, so moving
            // between those two keeps its state.
            if(from == ScreensEnum.TRACKS_GALLERY_SCREEN || from == ScreensEnum.TRACK_FULLVIEW_SCREEN)
            {
                if(to != ScreensEnum.TRACKS_GALLERY_SCREEN
                && to != ScreensEnum.TRACK_FULLVIEW_SCREEN)
                    ResetScreen();
            }

            // The screen stays visible only when the target is the gallery itself.
            Minimized = !(to == ScreensEnum.TRACKS_GALLERY_SCREEN);
        }

        private bool IsLogicStateChangeValid(ScreensEnum from, ScreensEnum to)
        {
            if(restrictStateChange && from == ScreensEnum.TRACKS_GALLERY_SCREEN && to == ScreensEnum.TRACK_FULLVIEW_SCREEN)
                return false;

            return true;
        }

        protected override void RefreshGroupActions (int count)
        {
            Project prj = LoadedProject.Instance;
            // With count 0, export and delete are both blocked. With a selection, delete also
            // needs a loaded project that allows removing documents.
            bool enable = (count)>0;
            exportGroupButton.Blocked = !enable;
            deleteGroupButton.Blocked = !enable || prj == null || !prj.IsEnable(Marker.OP.Prj4_REMOVE_DOCUMENT);

        }
        protected override void Quit ()
        {
            restrictStateChange = true;
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.TRACK_RECORDER_SCREEN;
            restrictStateChange = false;
        }
    }
}
