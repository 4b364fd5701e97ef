/*
 * Shows a marker's snapshot image with an optional read-only markup overlay and pan/zoom gestures.
 * Refresh and ShowOnlySnapshot clear the view, show a loading indicator and ask the marker API for
 * an image path. GotTexture then downloads the image, and OnRequestComplete and SetPreview display
 * it, size it and lay the markups over it. Two guards drop stale results: the marker captured when
 * a request begins and a request counter that Clear increments. gestureEnableFlags combines a
 * visibility flag and an image-loaded flag and drives whether the gesture system is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using iGUI;
using TouchScript.Gestures;
using ui.common;
using UnityEngine;
using vim;

[RequireComponent(typeof(iGUIElement))]
public class MarkerSnapshotPreview : MonoBehaviour
{
    [System.NonSerialized]
    iGUIElement container;

    [SerializeField]
    public iGUIImage image;

    [SerializeField]
    ui.common.Element indicator;

    [SerializeField]
    iGUIElement imageContainer;

    [SerializeField]
    iGUIElement noImagePanel;

    [SerializeField]
    Element noImageCaption;

    [SerializeField]
    MarkupManager markups;

    public event Action<UnityEngine.Vector2> doubleClick;


    public bool Visible
    {
        get { return container.enabled; }
        set
        {
            container.enabled = value;
            gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, value);
        }
    }

    enum eGestureEnableFlags
    {
        SelfVisible,
        ImgLoaded,

        COUNT
    }


    /// <summary>
    /// Holds the SelfVisible and ImgLoaded flags; its state-change handler, attached in Awake,
    /// turns the gesture system on or off. Visible must not be set before Awake creates it.
    /// </summary>
    FlagsAllTrue gestureEnableFlags;

    List<GUIGesturesHandler> guiBlockers = new List<GUIGesturesHandler>();

    /// <summary>
    /// Copies the list so later changes by the caller don't reach the gesture system, then rebuilds
    /// the system with the image handler first and the blockers after it.
    /// </summary>
    public void SetGuiBliockers(List<GUIGesturesHandler> guiBlockers)
    {
        this.guiBlockers = new List<GUIGesturesHandler>(guiBlockers);
        RefreshGestureSystem();
    }


    void RefreshGestureSystem()
    {
        var handler = new List<IGestureHandler>();
        handler.Add(imgGestures);
        foreach (var ghandler in guiBlockers)
        {
            handler.Add(ghandler);
        }
        gestureSystem.Refresh(handler);
    }

    public ImageGestureHandler.ImgProps GetProps()
    {
        return imgGestures.GetProps();
    }

    [SerializeField]
    GestureSystem gestureSystem;
    [SerializeField]
    ImageGestureHandler imgGestures;
    void Awake()
    {
        markups.isEditModeAllowed = false;

        container = this.GetComponent<iGUIElement>();

        noImageCaption.Title = UserText.MessageNoScreenshot;
        RefreshGestureSystem();

        // Both flags start false, so the gesture system stays off until the panel is shown and an
        // image has loaded.
        gestureEnableFlags = new FlagsAllTrue((int)eGestureEnableFlags.COUNT);
        gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, false);
        gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false);
        gestureEnableFlags.OnStateChanged += (bool state) => { gestureSystem.SetActive(state); };

        imgGestures.OnDoubleClick += OnDoubleClick;
    }

    void OnDoubleClick()
    {
        if (doubleClick != null)
            doubleClick(Input.mousePosition);
    }

    int marginRight;
    public void SetMarginFromRight(int margin)
    {
        marginRight = margin;
        noImageCaption.setMargin(new RectOffset(0, marginRight, 0, 0));

        if (Visible)
        {
            CheckForBetterHorisontalPosition(marginRight);
        }
    }

    void CheckForBetterHorisontalPosition(int marginFromRight)
    {
        // Limits the image to the band from x = 0 to the screen width minus the right margin and 6
        // more units; with a 1920-wide screen and a margin of 300, the right edge is 1614.
        imgGestures.CheckForBetterHorisontalPosition(0, UnityHelpers.ui3ScreenWidth - marginFromRight - 6);
    }
    Marker lastMarker;
    List<Marker.Markup> vimMarkups2Show;

    public void Refresh(Marker marker, List<Marker.Markup> vimMarkups)
    {
        Clear();
        ToggleBackgrounds(true);
        ToggleIndicator(true);

        vimMarkups2Show = vimMarkups;

        lastMarker = marker;
        
        // The callback compares this captured marker with lastMarker, so a path that arrives after
        // another Refresh or ShowOnlySnapshot is ignored.
        var localMarker = lastMarker;
        Action<ResultInfo, string> gotPath = (ResultInfo result, string path) =>
        {
            if (lastMarker != localMarker)
            {
                return;
            }
            ToggleIndicator(false);
            GotTexture(result, path);
        };

        Marker.api.RequestSnapshot(marker, false, gotPath);
    }

    public void ShowOnlySnapshot(Marker marker, vim.Marker.MarkupsComment comment)
    {
        Clear();
        ToggleBackgrounds(true);
        ToggleIndicator(true);

        // No markup list is set, so SetPreview shows the attachment without an overlay.
        vimMarkups2Show = null;
        lastMarker = marker;

        var localMarker = lastMarker;
        Action<ResultInfo, string> gotPath = (ResultInfo result, string path) =>
        {
            if (lastMarker != localMarker)
            {
                return;
            }
            ToggleIndicator(false);
            GotTexture(result, path);
        };

        Marker.api.RequestAttachment(marker, comment, false, gotPath);
    }

    public void ShowNoIssueSnapshot()
    {
        Clear();
        ToggleBackgrounds(showImage: false);
    }

    int downloadRequestId;

    public void Clear()
    {
        // Cancels the effect of any download already in flight: a download started with id 5 that
        // finishes after Clear has raised the id to 6 is dropped by GotTexture's callback.
        downloadRequestId++;
        gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false, false);
        SetPreview(null);
        markups.Visible = false;
        markups.Clear();
        vimMarkups2Show = null;
        ToggleIndicator(false);
    }

    void GotTexture(ResultInfo result, string path)
    {
        // An empty path means there is no image, so the no-image panel is shown and the indicator
        // stays off, as the caller left it.
        if (string.IsNullOrEmpty(path))
        {
            ToggleBackgrounds(false);
            SetPreview(null);
            return;
        }

        ToggleIndicator(true);

        // Captured now so the completion callback can tell whether Clear ran in the meantime.
        int requestId = downloadRequestId;
        ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, texture =>
        {
            if (requestId == downloadRequestId)
                OnRequestComplete(texture);
        });
    }

    void ToggleBackgrounds(bool showImage)
    {
        noImagePanel.setEnabled(!showImage);
        imageContainer.setEnabled(showImage);
    }

    void OnRequestComplete(Texture texture)
    {
        ToggleIndicator(false);

        SetPreview(texture);

        // A null texture leaves gestures off and shows the no-image panel.
        gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, texture != null);

        if (texture == null)
        {
            noImagePanel.setEnabled(true);
        }
    }

    void ToggleIndicator(bool visible)
    {
        if (indicator != null)
            indicator.setEnabled(visible);
    }

    void SetPreview(Texture texture)
    {
        TextureCache.RefreshGameObjectTexture(image, texture);

        if (texture != null)
        {
            // The image element takes the texture's pixel size before the gesture handler fits it
            // into view. The markups are then laid on the fitted rect.
            image.setWidth(texture.width);
            image.setHeight(texture.height);

            imgGestures.FitHandler();

            if (vimMarkups2Show != null && vimMarkups2Show.Any())
            {
                markups.ShowMarkups(vimMarkups2Show, true, imgGestures.GetRect(), texture.width * .75f, false, false, false);

                markups.Visible = true;

                CheckForBetterHorisontalPosition(marginRight);
            }
            else
            {
                markups.Clear();
                markups.Visible = false;
            }
        }
    }

    void Update()
    {
        // While markups are shown, each frame copies the current image rect to them so the overlay
        // follows pans and zooms.
        if (!Visible || !markups.Visible)
            return;

        markups.SetImageRect(imgGestures.GetRect());
    }


    void OnDestroy()
    {
        TextureCache.UnuseTexture(image);
    }

    public void ZoomIn()
    {
        // Zoom and fit commands do nothing while gestureEnableFlags keeps the gesture system
        // inactive.
        if (gestureSystem.IsActive)
        {
            imgGestures.ZoomInHandler();
        }
    }

    public void ZoomOut()
    {
        if (gestureSystem.IsActive)
        {
            imgGestures.ZoomOutHandler();
        }
    }

    public void FitToScreen(Rect rect)
    {
        if (gestureSystem.IsActive)
        {
            imgGestures.FitHandler();
        }
    }
}
