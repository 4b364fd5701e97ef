/*
 * Four toggle buttons control how a selected clash is shown: isolation, which stops scene
 * rendering; a section box around the selected marker; transparency of other objects; and
 * transparency of the red clash markers. Awake sets the starting states and wires each click
 * callback. The first three handlers flip their toggle, apply the matching setting and then send
 * the current marker selection to Markers2. The clash-transparency handler instead re-highlights
 * the selected clash. It can also fire from T, Xbox LB or the Vive input, but only while
 * ActiveForHotkeys is set.
 */
using System;
using UnityEngine;
using vim;
using DorviLin;
using ui.common;

public class ClashToolbar : MonoBehaviour
{
    /// <summary>
    /// Animatable on the same object; its OriginalState is the inverse of Visible.
    /// </summary>
    Animatable transparencyAnimation;
    [SerializeField] ToggleButton isolateToggle;
    [SerializeField] ToggleButton sectionBoxToggle;
    [SerializeField] ToggleButton transparencyToggle;
    [SerializeField] ToggleButton clashesTransparencyToggle;
    [NonSerialized] public bool ActiveForHotkeys = false;

    // cache nullable property because of allocations from accessing nullable object
    ViveControllersInput viveInput;

    public bool Visible
    {
        get { return !transparencyAnimation.OriginalState; }
        set { transparencyAnimation.OriginalState = !value; }
    }

    /// <summary>
    /// True while the clash-transparency toggle is off.
    /// </summary>
    public bool RedClashOpaque { get { return clashesTransparencyToggle.IsOff; } }

    void Awake()
    {
        transparencyAnimation = GetComponent<Animatable>();
        // These starting states mean GetFlags returns SectionBox | Transparent until the user
        // changes anything.
        isolateToggle.Off();
        sectionBoxToggle.On();
        transparencyToggle.On();
        clashesTransparencyToggle.Off();
        isolateToggle.clickCallback += HandleIsolateClickCallback;
        sectionBoxToggle.clickCallback += HandleSectionBoxClickCallback;
        transparencyToggle.clickCallback += HandleTransparencyClickCallback;
        clashesTransparencyToggle.clickCallback += HandleClashesTransparencyToggleClickCallback;

        // viveInput stays null unless SteamVR is forced, so the controller branch in Update is
        // skipped otherwise.
        if (VRManager.SteamVRForced)
            viveInput = aux.Singleton<ViveControllersInput>.Instance;
    }

    void Update()
    {
        // Hotkeys are ignored while a text field was focused in the last two frames, so typing T
        // into a field does not toggle.
        if (ActiveForHotkeys && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames)
        {
            if (Input.GetKeyDown(KeyCode.T) || Input.GetButtonDown("Xbox_LB"))
            {
                HandleClashesTransparencyToggleClickCallback();
            }

            if (viveInput != null && viveInput.LeftDripDown())
            {
                HandleClashesTransparencyToggleClickCallback();
            }
        }
    }

    public void ApplyCurrentRenderSetting()
    {
        // Isolation on means doRender is false.
        SceneBuilder2.doRender = !isolateToggle.IsOn;
    }

    public void ApplyCurrentTransparencySetting()
    {
        if (transparencyToggle.IsOn)
        {
            LayerItemsTransparator.MakeAllObjectsTransparent();
        }
        else
        {
            LayerItemsTransparator.ResetTransparency();
            // Turning transparency off also sets all layers opaque after the reset.
            aux.Singleton<LayersTable>.Instance.SetOpaque(true, true);
        }
    }

    public void ApplyCurrentSectionBoxSettings(Marker marker)
    {
        // With no marker neither branch runs, so an existing section cube is left as it is.
        if (marker == null)
            return;

        if (sectionBoxToggle.IsOn)
        {
            if (SceneBuilder2.Instance != null)
                aux.Singleton<SectionCube>.Instance.SetSectionCube(marker);
        }
        else
        {
            aux.Singleton<SectionCube>.Instance.Clear();
        }
    }

    void HandleIsolateClickCallback()
    {
        // Each handler toggles first so the Apply call reads the new state.
        isolateToggle.Toggle();
        ApplyCurrentRenderSetting();
        SendMarkerSelectionOutside();
    }

    void HandleTransparencyClickCallback()
    {
        transparencyToggle.Toggle();
        ApplyCurrentTransparencySetting();
        SendMarkerSelectionOutside();
    }

    void HandleSectionBoxClickCallback()
    {
        sectionBoxToggle.Toggle();
        Marker currentMarker = aux.Singleton<GUIMarkers>.Instance.selectedVimMarker;
        ApplyCurrentSectionBoxSettings(currentMarker);
        SendMarkerSelectionOutside();
    }

    void HandleClashesTransparencyToggleClickCallback()
    {
        clashesTransparencyToggle.Toggle();
        Marker marker = aux.Singleton<GUIMarkers>.Instance.selectedVimMarker;
        // The highlight is refreshed only when the selected marker has a clash.
        if (marker != null && marker.IsExistClash()) //refresh only for clash
        {
            aux.Singleton<Markers2>.Instance.TryHighlightSelections(marker);
        }
    }

    void SendMarkerSelectionOutside()
    {
        aux.Singleton<Markers2>.Instance.SendMarkerSelectionOutside(aux.Singleton<GUIMarkers>.Instance.selectedVimMarker, false);
    }

    public ClashView GetFlags()
    {
        // Example: isolate off, section box on, transparency off gives SectionBox alone.
        ClashView c = ClashView.None;

        if (isolateToggle.IsOn) c |= ClashView.Isolate;
        if (sectionBoxToggle.IsOn) c |= ClashView.SectionBox;
        if (transparencyToggle.IsOn) c |= ClashView.Transparent;

        return c;
    }

    public void ResumeRendering()
    {
        // Enables rendering regardless of the isolate toggle; ApplyCurrentRenderSetting puts the
        // toggle's effect back.
        SceneBuilder2.doRender = true;
    }
}
