/*
 * Toolbar laid over a fullscreen marker view, with close and zoom buttons and the issue title.
 * RefreshIssueTitle measures the title against the title element's bounds and picks a text
 * alignment from the result. Setting Visible also tells the top toolbar to stay hidden while this
 * one is shown.
 */
using iGUI;
using ui.common;
using UnityEngine;
using vim;
using aux;

public class MarkerFullscreenToolbar : MonoBehaviour {

    public iGUIElement container;

    public Element close;

    [SerializeField]
    private Element issueTitle;

    public Element zoomIn;

    public Element fitToScreen;

    public Element zoomOut;

    public void RefreshIssueTitle(Marker issue)
    {
        if (issue != null)
        {
            // Alignment is reset to centered first, so a left or top alignment left over from an
            // earlier, longer title does not remain once a title fits both ways.
            issueTitle.Style.alignment = TextAnchor.MiddleCenter;

            string title = issue.Title;
            var content = new GUIContent(title);
            var size = issueTitle.Style.CalcSize(content);
            var bounds = issueTitle.getAbsoluteRectNonScaled();
            bool longerThanVisible = size.x > bounds.width;
            bool doesNotFitVertically = size.y > bounds.height;
            // A title that overflows both ways anchors top-left. One that overflows only
            // horizontally anchors middle-left, and one that overflows only vertically anchors
            // top-center.
            if (longerThanVisible && doesNotFitVertically)
                issueTitle.Style.alignment = TextAnchor.UpperLeft;
            if (longerThanVisible && !doesNotFitVertically)
                issueTitle.Style.alignment = TextAnchor.MiddleLeft;
            if (!longerThanVisible)
            {
                if (doesNotFitVertically)
                {
                    issueTitle.Style.alignment = TextAnchor.UpperCenter;
                }
            }

            issueTitle.Title = title;
        }
        else
            issueTitle.Title = string.Empty;
    }

    public bool Visible
    {
        get
        {
            return container.enabled;
        }
        set
        {
            container.setEnabled(value);
            Singleton<SuperTopToolbar>.Instance.forceHideOnFullScreen = value;
        }
    }
}
