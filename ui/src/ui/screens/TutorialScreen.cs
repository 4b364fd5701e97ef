/*
 * Base for tutorial screens that start hidden. Visibility changes are passed to
 * OnVisibleHasBeenChanged, and the screen minimizes itself when the app leaves the tutorial state,
 * sliding vertically in that case and fading otherwise. Message and modal boxes are ignored.
 */
using application.logic;

namespace ui.screens
{
    public abstract class TutorialScreen : ui.common.Screen
    {
        #region Constructors

        protected override bool HideInOriginalState
        {
            get { return true; }
        }

        #endregion

        #region Methods

        protected abstract void OnVisibleHasBeenChanged(bool minimized);

        protected override void Start()
        {
            base.Start();
            OriginalStateChanged += OnVisibleHasBeenChanged;
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;
            AnimationType = from == ScreensEnum.TUTORIAL_SCREEN ? AnimationEnum.Vertical : AnimationEnum.Fade;
            if (from == ScreensEnum.TUTORIAL_SCREEN)
                Minimized = true;
        }

        #endregion
    }
}
