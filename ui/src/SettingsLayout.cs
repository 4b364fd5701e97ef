/*
 * Lays out the settings panel. Before each container refresh it centres the navigation column
 * vertically by setting the container's top padding, then spaces the graphics and camera groups so
 * that each spans the navigation column's height. Only enabled elements count.
 */
using iGUI;
using System.Collections.Generic;
using UnityEngine;

public class SettingsLayout : MonoBehaviour {
    [SerializeField]
    private ui.common.Area container;
    [SerializeField]
    private iGUIContainer header;
    
    /* Navigation Group */
    [SerializeField]
    private iGUIContainer NavigationRect;
    [SerializeField]
    private List<iGUIElement> elements;
    private const float space = 23f;

    /* Graphics Group */
    [SerializeField]
    private iGUIContainer GraphicsRect;
    [SerializeField]
    private List<iGUIElement> graphicsElements;

    /* Camera Group */
    [SerializeField]
    private iGUIContainer CameraRect;
    [SerializeField]
    private List<iGUIElement> cameraElements;

    /* General Group */
    [SerializeField]
    private iGUIContainer GeneralRect;

    private void Start() {
        // Hooking this event makes every container refresh recompute the padding and margins
        // first.
        container.OnRectWillRefresh += WillRefresh;
    }

    [ContextMenu("Refresh")]
    public void Refresh() {
        // The layout is computed before refreshRect so that the refresh uses the new padding.
        WillRefresh();
        container.refreshRect();
    }

    private void WillRefresh() {
        int contentHeight = 0;
        float sumHeight = 0;
        int countInList = 0;
        foreach( iGUIElement elem in elements ) {
            if( elem.enabled ) {
                sumHeight += elem.rect.height;
                countInList++;
            }
        }
        // The content height is the sum of the enabled heights plus a 23-unit gap between
        // neighbours.
        sumHeight += ( countInList - 1 ) * space;
        contentHeight = (int)sumHeight;

        float height = container.rect.height - container.margin.top - container.margin.bottom;

        float offset = height - sumHeight - 96f;
        // Example: with 560 usable height, three 100-high elements give 346 including gaps; the
        // offset is 560 - 346 - 96 = 118, so the top padding is 59 + 33 = 92, and it never goes
        // below 0.
        int top = (int)(offset / 2) + 33;
        container.padding.top = Mathf.Max(0, top);

        RepositionGUI(contentHeight, GraphicsRect, graphicsElements);
        RepositionGUI(contentHeight, CameraRect, cameraElements);
    }

    private void RepositionGUI(int contentHeight, iGUIContainer cont, List<iGUIElement> elems)
    {
        int countInList = 0;
        float sumHeight = 0;
        foreach( iGUIElement elem in elems ) {
            if( elem.enabled ) {
                sumHeight += elem.rect.height;
                countInList++;
            }
        }
        // Spreads the leftover height over the gaps between enabled elements. With a single
        // enabled element there is no gap, so the margin is zero.
        int groupMargin = countInList == 1 ? 0 : (int)((contentHeight - sumHeight) / (countInList - 1));
        // Continuing the example, a group with two enabled 100-high elements gets (346 - 200) / 1
        // = 146 between them.
        cont.itemsMargin.top = groupMargin;
    }
}
