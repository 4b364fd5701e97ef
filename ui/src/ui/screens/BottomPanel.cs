/*
 * Keeps both layout roots' bottom edges in step with the panel's target position. SetTarget turns
 * TargetPosition.y into a bottom margin for the iGUI root and a bottom offset for the
 * RectTransform root. Switching to the INITIALIZATiON screen removes the child.
 */
using UnityEngine;
using ui.common;
using iGUI;

namespace ui.screens
{
    public sealed class BottomPanel : ChildHolderPanel
    {
        [SerializeField]
        private iGUIElement ui3LayoutRoot;

        [SerializeField]
        private RectTransform ui5LayoutRoot;

        private const int marginOffset = 0;

        protected override void SetTarget()
        {
            base.SetTarget();
            // Negated, so a target y of -120 gives a bottom margin of 120.
            int marginBottom = -(int)TargetPosition.y;
            var margin = ui3LayoutRoot.margin;
            margin.bottom = marginBottom;
            ui3LayoutRoot.setMargin(margin);
            ui5LayoutRoot.offsetMin = new Vector2(0, marginBottom);
        }

        protected override void ProcessStateChanging(application.logic.ScreensEnum @from, application.logic.ScreensEnum to)
        {
            if (to == application.logic.ScreensEnum.INITIALIZATiON)
            {
                Child = null;
            }
        }
    }
}
