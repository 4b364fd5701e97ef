/*
 * An optimization settings screen that sets its screen state in Awake and leaves the project title
 * alone.
 */
using application.logic;

namespace ui5
{
    public sealed class ProjectOptimizationScreen : TabedEditProjectScreen
    {
        protected override void Awake()
        {
            base.Awake();
            ScreenState = ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN;
        }

        protected override void RefreshTitle(ralveto.Project project)
        {
            // nothing!
        }
    }
}
