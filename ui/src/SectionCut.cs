/*
 * Runs an interactive section plane for the 3D view: it creates the gizmo objects, turns mouse
 * drags into a cut position, and passes the plane to SceneBuilder2 as clipping. Update polls the
 * mouse. A press picks a gizmo through a layer-masked raycast, and holding the button either
 * slides the cut along its normal (Move) or re-seats it on the scene surface under the cursor
 * (Attach). CutByPlane then sends the plane to the builder. A separate mode machine (NONE,
 * POSITION_CUT, POSITION_SHEET) lets a 2D sheet be placed in 3D. The Done and Cancel buttons step
 * through that machine, and RefreshGUIState reacts to every mode change. A linked sheet transform
 * makes the cut follow or carry that sheet.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using aux;
using System.Linq;

public class SectionCut : MonoBehaviour {
    /// <summary>
    /// Resolved through aux.Singleton on every access; nothing is cached in this class.
    /// </summary>
    public static SectionCut Instance { get { return aux.Singleton<SectionCut>.Instance; } }

    /// <summary>
    /// Backing field; write it only through the dragging property so the navigation setting stays
    /// in step with it.
    /// </summary>
    private DragState _dragging;
    private DragState dragging {
        get {
            return _dragging;
        }
        // Any state other than None turns camera navigation off, and returning to None turns it
        // back on.
        set {
            _dragging = value;
            aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !IsDragging();
        }
    }

    /// <summary>
    /// Which gizmo the current mouse drag is working on; None means no drag is in progress.
    /// </summary>
    private enum DragState {
        None = 0,
        Attach = 1,
        Move = 2
    }

    //State
    bool isActive;

    //UI
    [SerializeField]
    iGUI.iGUIElement content;

    [SerializeField]
    ui.common.Element clearButton;

    [SerializeField]
    ui.common.Element newButton;
    [SerializeField]
    ui.common.Element resetSheetPositionButton;

    [SerializeField]
    ui.common.ToggleButton2 linkSheet;

    [SerializeField]
    ui.common.Element labelPositionCut;

    [SerializeField]
    ui.common.Element labelPositionPivots;

    [SerializeField]
    ui.common.Element labelPositionSheet;

    [SerializeField]
    iGUI.iGUIContainer labelsContainer;

    [SerializeField]
    ui.common.Element cancelSheetPositionButton;
    [SerializeField]
    ui.common.Element doneSheetPositionButton;

    [SerializeField]
    ui.common.ToggleButton2 dragPivotsForTablets;

    //settings
    public bool IsLinked2Sheet() {
        // The link to a sheet is simply whether a sheet transform is currently held.
        return sheet != null;
    }

    //GameObjects
    GameObject cutContainer;
    /// <summary>
    /// Transform of the empty container that carries the cut: forward is the plane normal, position
    /// sits planedelta off the surface.
    /// </summary>
    Transform cutTransform;

    //MoveObject
    [SerializeField]
    SectionCutMoveObject moveObjectPrefab;
    /// <summary>
    /// Instantiated from the prefab in CreateSectionCutObjects and not parented to the cut;
    /// UpdateObjectsPositionAndScale moves it each frame.
    /// </summary>
    SectionCutMoveObject moveObject;
    Transform moveObjectTransform;
    /// <summary>
    /// Scale factor for the move gizmo, used by RecalculateSize as sqrt(distance * size / 100).
    /// </summary>
    [SerializeField]
    float moveGizmoSize = 15; //in pixels
    [SerializeField]
    float attachGizmoSize = 15; //in pixels
    /// <summary>
    /// Offset of the move gizmo from the cut, applied as sqrt(cameraDistance * value / 100) world
    /// units along the normal.
    /// </summary>
    [SerializeField]
    float moveGizmoDistance = 40; //in pixels
    /// <summary>
    /// Divided by 100 and multiplied by camera distance and 0.01 to get the cylinder's
    /// cross-section scale.
    /// </summary>
    [SerializeField]
    float lineThickness = 2; //in pixels (actually every 100 pixels)
    /// <summary>
    /// Multiplied by sqrt of the camera-to-plane distance and 0.1 in RecalculateHighlightThickness.
    /// </summary>
    [SerializeField]
    float cutHighlightThickness = 2; //in pixels (actually every 100 pixels)

    [SerializeField]
    public Color gizmoColor = Color.green;

    [SerializeField]
    public Color gizmoColorSelected = Color.blue;

    [SerializeField]
    GameObject cylinderPrefab;
    GameObject cylinderObject;
    Transform cylinderObjectTransform;
    Material cylinderMaterial;

    [SerializeField]
    GameObject attachObjectPrefab;
    GameObject attachObject;
    Transform attachObjectTransform;
    Material attachObjectMaterial;

    //ScenePlane
    GameObject scenePlane;
    MeshFilter scenePlaneFilter;
    MeshFilter scenePlaneBordersFilter;
    SceneBuilder2 builder {
        get {
            return SceneBuilder2.Instance;
        }
    }

    //Layers
    int layerSectionCut;
    /// <summary>
    /// Layer mask built in Awake that includes every layer except the section-cut and markers
    /// layers, so scene raycasts ignore the gizmos.
    /// </summary>
    int layerScene;

    /// <summary>
    /// Set on open and cleared by the first CutByPlane afterwards, so one statistic is recorded per
    /// opening.
    /// </summary>
    bool waitingForStatiscticsCut;
    /// <summary>
    /// Set while a viewport added for sheet placement has not been committed; RefreshGUIState
    /// removes that viewport if the mode leaves POSITION_SHEET with the flag still set.
    /// </summary>
    bool removeViewportOnModeChange;
    /// <summary>
    /// Distance between the picked surface point and the cut transform along the normal;
    /// ChangeCutGizmoPosition and GetCutGizmoPosition add and remove it symmetrically.
    /// </summary>
    float planedelta = 0.01f;

    void RenderDisableScreenshot() {
        if (builder != null) {
            builder.renderDisableScreenshotRequest();
        }
    }

    /// <summary>
    /// Toggled by the tablet button; PlaceThisSheetIn3D resets it to false.
    /// </summary>
    public bool forceDragPivotsMode {
        get; private set;
    }

    //Camera
    Transform mainCameraTransform;

    //Sheet attached to
    SceneSheet sceneSheet;

    /// <summary>
    /// Raised by the sheet setter only when the stored transform actually changes.
    /// </summary>
    event Action OnSheetLinkChanged;

    Transform _sheet;
    /// <summary>
    /// Comparing before assigning keeps OnSheetLinkChanged from firing on repeated writes of the
    /// same value.
    /// </summary>
    Transform sheet {
        get {
            return this._sheet;
        }
        set {
            if(this._sheet==value) {
                return;
            }
            this._sheet = value;
            if(OnSheetLinkChanged!=null) {
                OnSheetLinkChanged();
            }
        }
    }

    /// <summary>
    /// RefreshGUIState is subscribed in Awake, so every mode change refreshes the toolbar, labels
    /// and buttons.
    /// </summary>
    public event Action<eModePositionSheet> OnModePositionSheetChanged;
    eModePositionSheet _modePositionSheet;
    /// <summary>
    /// Only a real change raises the event, so assigning the current mode again does not re-run
    /// RefreshGUIState.
    /// </summary>
    eModePositionSheet modePositionSheet {
        get {
            return this._modePositionSheet;
        }
        set {
            if(this._modePositionSheet!=value) {
                this._modePositionSheet = value;
                if(this.OnModePositionSheetChanged!=null) {
                    this.OnModePositionSheetChanged(this._modePositionSheet);
                }
            }
        }
    }

    /// <summary>
    /// Sheet placement runs NONE to POSITION_CUT (choose the cut) to POSITION_SHEET (adjust the
    /// sheet), then back to NONE when Done commits.
    /// </summary>
    public enum eModePositionSheet {
        NONE,
        POSITION_CUT,
        POSITION_SHEET
    }

    /// <summary>
    /// The order matters: the layers must be resolved before CreateSectionCutObjects assigns the
    /// gizmos to the section-cut layer, and the gizmos must exist before SetDefaultGizmoColors
    /// touches their materials.
    /// </summary>
    void Awake() {
        int markerLayer = LayerMask.NameToLayer("markers");
        layerSectionCut = LayerMask.NameToLayer("sectionCut");
        // Example: with the section-cut layer at 8 and markers at 9, the mask is ~(256 | 512),
        // which is every bit except those two.
        layerScene = ~(1 << layerSectionCut | (1 << markerLayer ));

        sceneSheet = Singleton<SceneSheet>.Instance;

        Camera camera = aux.UnityHelpers.Camera3d;
        mainCameraTransform = camera.transform;

        clearButton.clickCallback += Clear;
        newButton.clickCallback += CreateNewClippngPlane;
        resetSheetPositionButton.clickCallback += CreateNewClippngPlane;

        // Objects are created once here and then only shown or hidden; they start hidden until
        // OnOpen or a new plane.
        CreateSectionCutObjects();
        ToggleGizmosVisibility(false);

        // Unloading a project turns the builder's section clipping off so that no plane carries
        // over.
        LoadedProject.OnProjectWillUnloaded+=(ralveto.Project project, bool b)=>{
            if(builder!=null) {
                builder.DisableSectionClipping(false);
            }
        };
        // When the builder's clipping mode changes, the Done button's availability is recomputed,
        // since it depends on section versus cube clipping.
        SceneBuilder2.ClippingModeChanged+=HandleClippingModeChanged;

        Singleton<ApplicationQuitter>.Instance.OnQuit+=AppOnQuit;

        // Turning the link on snaps the cut onto the linked sheet's position at once.
        linkSheet.clickCallback+=()=>{
            linkSheet.Toggle();
            if(linkSheet.IsOn) {
                PositionSceneCutBySheetCut();
            }
        };

        this.SetDefaultGizmoColors();
        cancelSheetPositionButton.clickCallback+=CancelSheetPositionButton_clickCallback;
        doneSheetPositionButton.clickCallback+=DoneSheetPositionButton_clickCallback;

        // Mode changes drive all GUI refreshes; see RefreshGUIState.
        OnModePositionSheetChanged+=this.RefreshGUIState;

        OnSheetLinkChanged+=SectionCut_OnSheetLinkChanged;

        this.forceDragPivotsMode = false;
        // Flips the flag and refreshes the GUI without changing the positioning mode.
        dragPivotsForTablets.clickCallback+=()=>{
            this.forceDragPivotsMode = !this.forceDragPivotsMode;
            this.RefreshGUIState(this.modePositionSheet);
        };

        // The section plane opens with the section cut state and closes when another screen follows (boxes aside).
        Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += (from, to) => {
            // Overlay boxes do not count as leaving the section screen, so the cut stays open
            // beneath them.
            if(to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX) {
                return;
            }
            // The isActive checks make a repeated transition to the same state do nothing.
            if(to == application.logic.ScreensEnum.SECTION_CUT && !isActive) {
                OnOpen();
            } else if(to != application.logic.ScreensEnum.SECTION_CUT && isActive) {
                OnClosing();
            }
        };
    }

    /// <summary>
    /// Hides the attach gizmo while a sheet is linked or while the sheet itself is being
    /// positioned.
    /// </summary>
    void SectionCut_OnSheetLinkChanged() {
        UpdateLinkSheetBtnVisibility();
        attachObject.SetActive(!IsLinked2Sheet() && !(modePositionSheet == eModePositionSheet.POSITION_SHEET));

    }

    /// <summary>
    /// Once set, ClearSheet does nothing, so shutdown does not call into the SceneSheet singleton.
    /// </summary>
    bool quitting = false;
    void AppOnQuit() {
        quitting = true;
    }

    /// <summary>
    /// The handler is subscribed only while the component is enabled and removed in OnDisable.
    /// </summary>
    void OnEnable() {
        SceneBuilder2.ClippingChanging+=HandleClippingChanging;
    }

    void OnDisable() {
        SceneBuilder2.ClippingChanging-=HandleClippingChanging;
    }

    /// <summary>
    /// Any report that section clipping is not on drops the linked sheet.
    /// </summary>
    void HandleClippingChanging(bool clipping) {
        if(!clipping || builder==null || (clipping && !builder.IsSectionClipping)) {
            //it means _intersection calculation has been turned off
            ClearSheet();
        }
    }

    public bool IsActive() {
        return isActive;
    }

    public bool IsDragging() {
        return dragging != DragState.None;
    }

    /// <summary>
    /// If the builder already holds a section plane (not a clipping cube), that plane is kept and
    /// only the gizmos are shown; otherwise a fresh plane is placed at screen center.
    /// </summary>
    public void OnOpen() {
        waitingForStatiscticsCut = true;
        content.setEnabled(true);
        isActive = true;
        if(builder!=null && builder.Clipping && builder.IsSectionClipping && !builder.IsClippingCube) {
            ToggleGizmosVisibility(true);
        } else {
            CreateNewClippngPlane();
        }
        UpdateLinkSheetBtnVisibility();

    }

    /// <summary>
    /// The drag is ended first so navigation is restored. Leaving during sheet placement abandons
    /// it, and the mode change lets RefreshGUIState discard an uncommitted viewport.
    /// </summary>
    public void OnClosing() {
        dragging = DragState.None;
        if(modePositionSheet!=eModePositionSheet.NONE) {
            modePositionSheet = eModePositionSheet.NONE;
            ClearSheet();
        }
        ToggleGizmosVisibility(false);
        isActive = false;
        content.setEnabled(false);
    }

    /// <summary>
    /// Turns clipping off and hides everything, but content stays enabled; only OnClosing disables
    /// it.
    /// </summary>
    public void Clear() {
        ToggleGizmosVisibility(false);

        if(builder!=null) {
            builder.DisableSectionClipping(false);
            builder.renderDisableScreenshotRequest();

        }
        modePositionSheet=eModePositionSheet.NONE;
        ClearSheet();
        isActive = false;
    }

    /// <summary>
    /// The link button is usable only with a linked sheet and outside the positioning modes.
    /// </summary>
    void UpdateLinkSheetBtnVisibility() {
        linkSheet.SetEnabled(IsLinked2Sheet() && modePositionSheet==eModePositionSheet.NONE);
    }



    /// <summary>
    /// Clears existing clipping before placing the new plane. PositionCutAtScreenCenter does not
    /// call CutByPlane, so the builder stays unclipped until a later CutByPlane call, for example
    /// when a drag finishes.
    /// </summary>
    void CreateNewClippngPlane() {
        if(builder!=null) {
            builder.TurnOffClippingHighlight();
            builder.DisableSectionClipping(false);
            builder.renderDisableScreenshotRequest();
        }
        ClearSheet();
        PositionCutAtScreenCenter();
        isActive = true;
    }




    /// <summary>
    /// Sends the cut to the builder as a normal and a distance, the same form SetSectionPlane
    /// passes from a Unity Plane.
    /// </summary>
    void CutByPlane() {
        Vector3 normal = cutTransform.forward;
        if(builder!=null)
        {
            if (waitingForStatiscticsCut)
            {
                waitingForStatiscticsCut = false;
                Statistics.AddStat(vim.StatActionType.SectionCutPlane, null);
            }

            // Example: with the hit at 5 along the normal and planedelta 0.01, the cut sits at
            // 5.01 and the distance is -5.01 + 0.02 = -4.99, so the clipping plane lies 0.01 below
            // the picked surface.
            builder.SetClippingPlane(normal, -Vector3.Dot(cutTransform.position, normal) + 2*planedelta, false);
            builder.renderDisableScreenshotRequest();
        }
    }

    /// <summary>
    /// Sheet, normalized size and viewport UV rect stored by PlaceThisSheetIn3D for use by the Done
    /// button handler.
    /// </summary>
    ralveto.Project.Sheet sheetDocToPosition;
    Vector2 sheetSizeLessOne;
    Rect portsUV;
    /// <summary>
    /// A null sheet is ignored; otherwise entering POSITION_CUT triggers RefreshGUIState through
    /// the mode event.
    /// </summary>
    public void PlaceThisSheetIn3D(ralveto.Project.Sheet sheetDoc, Vector2 sheetSize, Rect portsUV) {
        if(sheetDoc==null) {
            return;
        }
        this.forceDragPivotsMode = false;
        this.sheetDocToPosition = sheetDoc;
        // Scales the size so its larger side is 1, for example 800 by 600 becomes (1, 0.75); this
        // becomes the default outline when the sheet has none.
        float biggerAxe = Mathf.Max(sheetSize.x, sheetSize.y);
        this.sheetSizeLessOne = sheetSize/biggerAxe;
        this.portsUV = portsUV;
        modePositionSheet = eModePositionSheet.POSITION_CUT;
    }


    public void ClearSectionCut() {
        Clear();
    }

    /// <summary>
    /// Moves the gizmo to the foot of projectGizmoPos on the plane and sends the plane straight to
    /// the builder, without the planedelta offset.
    /// </summary>
    public void SetSectionPlane(Plane plane, Vector3 projectGizmoPos) {
        cutTransform.forward = plane.normal;
        float dist = plane.GetDistanceToPoint(projectGizmoPos);
        cutTransform.position = projectGizmoPos - dist*plane.normal;
        if(builder!=null) {
            builder.SetClippingPlane(plane.normal, plane.distance, false);
            builder.renderDisableScreenshotRequest();
        }
    }

    /// <summary>
    /// Setting the transform fires OnSheetLinkChanged; the toggle then starts on only if the sheet
    /// already lies within 0.03 units of the cut plane.
    /// </summary>
    public void LinkSheetPlane(Transform sheet) {
        this.sheet = sheet;
        if(IsLinked2Sheet()) {
            Plane plane = new Plane(cutTransform.forward, cutTransform.position);
            float dist = Mathf.Abs(plane.GetDistanceToPoint(sheet.position));
            if(dist<0.03f) {
                linkSheet.CurrentState = 1;
            } else {
                linkSheet.CurrentState = 0;
            }
        }
    }

    /// <summary>
    /// Unlinking through the setter raises OnSheetLinkChanged, which updates the attach gizmo and
    /// the link button again.
    /// </summary>
    public void ClearSheet() {
        if(quitting) {
            return;
        }
        if(IsLinked2Sheet()) {
            attachObject.SetActive(true);
            aux.Singleton<SceneSheet>.Instance.Clear();
            this.sheet=null;
        }
    }

    /// <summary>
    /// Ignored while inactive, while dragging, or while a sheet is linked. The return value of
    /// PositionCutByScreenPos is not checked, so CutByPlane reapplies the current cut even when
    /// nothing was hit.
    /// </summary>
    public void TryRepositoinCut(Vector3 screenPos) {
        if(!this.IsActive()) {
            return;
        }
        if(this.IsDragging()) {
            return;
        }
        if(IsLinked2Sheet()) {
            return;
        }
        PositionCutByScreenPos(screenPos);
        CutByPlane();
        ClearSheet();
    }

    /// <summary>
    /// Inverse of GetCutGizmoPosition: takes the normal from the builder's current plane and puts
    /// the cut planedelta off pos along it; for example, pos (0,0,0) with normal up gives
    /// (0,0.01,0), which GetCutGizmoPosition returns as (0,0,0).
    /// </summary>
    public void ChangeCutGizmoPosition(Vector3 pos) {
        cutTransform.forward = builder.ClippingPlane.normal;
        cutTransform.position = cutTransform.forward * planedelta + pos;
    }

    public Vector3 GetCutGizmoPosition() {
        return cutTransform.position - cutTransform.forward * planedelta;
    }

    /// <summary>
    /// Cancel steps back one mode. From POSITION_CUT it leaves placement and returns to the full
    /// sheet screen; from POSITION_SHEET it returns to choosing the cut, and RefreshGUIState drops
    /// the added viewport.
    /// </summary>
    private void CancelSheetPositionButton_clickCallback() {
        if(this.modePositionSheet == eModePositionSheet.POSITION_CUT) {
            this.modePositionSheet = eModePositionSheet.NONE;
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN;
        }else if(this.modePositionSheet == eModePositionSheet.POSITION_SHEET) {
            this.modePositionSheet = eModePositionSheet.POSITION_CUT;
            this.ClearSheet();
        }
    }

    /// <summary>
    /// The first Done adds a provisional viewport and shows the sheet for repositioning. The second
    /// Done shifts that viewport by the user's offset and commits it.
    /// </summary>
    private void DoneSheetPositionButton_clickCallback() {
        if(this.modePositionSheet == eModePositionSheet.POSITION_CUT) {
            // Needs an actual section plane; with a clipping cube or no section the button stays
            // without effect, matching the Passive state set in RefreshGUIState.
            if(SceneBuilder2.Instance.IsSectionClipping && !SceneBuilder2.Instance.IsClippingCube) {
                this.modePositionSheet = eModePositionSheet.POSITION_SHEET;

                // Sheets without backing data get a new record keyed by the document's UUID, with
                // id -1.
                if(this.sheetDocToPosition.sheet == null) {
                    vim.SSheet newSheet = new vim.SSheet(ProjectHelper.Name(sheetDocToPosition),0);
                    newSheet.guid = sheetDocToPosition.UUID;
                    newSheet.id = -1;
                    this.sheetDocToPosition.UpdateSSheet(newSheet);
                }
                // Without an outline, the sheet spans from the origin to the normalized size
                // computed in PlaceThisSheetIn3D.
                if(this.sheetDocToPosition.sheet.outline == null) {
                    this.sheetDocToPosition.sheet.outline = new vim.BoundingBox2();
                    this.sheetDocToPosition.sheet.outline.minPt = TypeHelper.ToVimVector2d(Vector2.zero);
                    this.sheetDocToPosition.sheet.outline.maxPt = TypeHelper.ToVimVector2d(this.sheetSizeLessOne);
                }
                vim.BoundingBox2 outline = this.sheetDocToPosition.sheet.outline;
                Rect sheetRect = new Rect(TypeHelper.ToVector2(outline.minPt),TypeHelper.ToVector2(outline.maxPt) - TypeHelper.ToVector2(outline.minPt));
                // The port is estimated from the current camera view and the stored UV rect.
                vim.SViewPort port = SheetsHelper.EstimateSheetPortFromCurentView(this.sheetDocToPosition, this.portsUV, sheetRect);
                if(this.sheetDocToPosition.sheet.viewPorts == null) {
                    this.sheetDocToPosition.sheet.viewPorts = new List<vim.SViewPort>();
                }
                // The viewport is appended last and flagged, so the second Done and
                // RefreshGUIState can both find it at the end of the list.
                this.removeViewportOnModeChange = true;
                this.sheetDocToPosition.sheet.viewPorts.Add(port);

                this.sceneSheet.ToggleSheetRepositionMode(true);
                this.sceneSheet.SetSheet(this.sheetDocToPosition, port, true, false);
            }
        } else if(this.modePositionSheet == eModePositionSheet.POSITION_SHEET) {
            // The flag is cleared before the mode changes to NONE, so RefreshGUIState keeps the
            // viewport instead of removing it.
            removeViewportOnModeChange = false;
            Vector3 origOffset = sceneSheet.GetOriginOffset();
            vim.SViewPort sheetVportAdded = this.sheetDocToPosition.sheet.viewPorts[this.sheetDocToPosition.sheet.viewPorts.Count - 1];
            // The offset the user applied in SceneSheet is added to the crop box origin of the
            // viewport appended by the first Done.
            sheetVportAdded.cropBox.transform.Orig = aux.TypeHelper.ToVimVector3d(aux.TypeHelper.ToVector3(sheetVportAdded.cropBox.transform.Orig) + origOffset);
            this.sheetDocToPosition.UpdateSSheet(this.sheetDocToPosition.sheet);
            aux.Singleton<Markers2>.Instance.HandleNewPortAddedToTheSheet(this.sheetDocToPosition);
            this.modePositionSheet = eModePositionSheet.NONE;
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN;
        }
    }

    /// <summary>
    /// Recomputes the GUI when the builder's clipping mode changes, since the Done button depends
    /// on section versus cube clipping.
    /// </summary>
    private void HandleClippingModeChanged() {
        RefreshGUIState(modePositionSheet);
    }

    /// <summary>
    /// Does nothing until the SuperTopToolbar singleton exists.
    /// </summary>
    private void RefreshGUIState(eModePositionSheet mode) {
        if(aux.Singleton<SuperTopToolbar>.Instance == null) {
            return;
        }
        UpdateLinkSheetBtnVisibility();

        resetSheetPositionButton.setEnabled(this.modePositionSheet == eModePositionSheet.POSITION_CUT);
        if(this.modePositionSheet == eModePositionSheet.POSITION_CUT) {
            // Done is active in POSITION_CUT only when a section plane, not a cube, is present; it
            // is always active in POSITION_SHEET and never active in NONE.
            bool enableButton = SceneBuilder2.Instance.IsSectionClipping && !SceneBuilder2.Instance.IsClippingCube;
            doneSheetPositionButton.Passive = !enableButton;
        } else if(this.modePositionSheet == eModePositionSheet.POSITION_SHEET) {
            doneSheetPositionButton.Passive = false;
        } else {
            doneSheetPositionButton.Passive = true;
        }

        if(builder!=null) {
            builder.renderDisableScreenshotRequest();
        }

        dragPivotsForTablets.SetEnabled(false);
        // The labels' right margin is 150 or 250, depending on whether the tablet toggle reports
        // itself enabled.
        int rightMargin = !dragPivotsForTablets.IsEnabled() ? 150 : 250;
        labelsContainer.setMargin(new RectOffset(150, rightMargin, 0, 0));

        labelPositionCut.setEnabled(this.modePositionSheet == eModePositionSheet.POSITION_CUT);
        labelPositionPivots.setEnabled(this.modePositionSheet == eModePositionSheet.POSITION_SHEET);
        labelPositionSheet.setEnabled(this.modePositionSheet == eModePositionSheet.POSITION_SHEET);


        if(labelPositionPivots.enabled) {
            // Opening and closing rich-text tags are passed as the two format arguments to color
            // part of the instruction.
            labelPositionPivots.Title = string.Format(UserText.InstructionPositionPivots, "<size=15><color=#3083F1FF>", "</color></size>");
        }
        if(labelPositionSheet.enabled) {
            labelPositionSheet.Title = string.Format(UserText.InstructionPositionSheet, "<size=15><color=yellow>", "</color></size>");
        }

        // The top toolbar is forced hidden during either positioning mode.
        Singleton<SuperTopToolbar>.Instance.forceHideOnPositionSheetIn3D = this.modePositionSheet != eModePositionSheet.NONE;


        if(this.modePositionSheet == eModePositionSheet.NONE) {
            this.sceneSheet.ToggleSheetRepositionMode(false);
        }
        // This is the rollback for any way of leaving POSITION_SHEET except the second Done, which
        // clears the flag first.
        if(removeViewportOnModeChange && this.modePositionSheet != eModePositionSheet.POSITION_SHEET) {
            removeViewportOnModeChange = false;
            if(this.sheetDocToPosition != null && sheetDocToPosition.sheet != null && sheetDocToPosition.sheet.viewPorts != null && sheetDocToPosition.sheet.viewPorts.Count>0) {
                sheetDocToPosition.sheet.viewPorts.RemoveAt(sheetDocToPosition.sheet.viewPorts.Count - 1);
            } else {
                UnityEngine.Debug.LogError("something wrong, could not remove sheet port");
            }
        }

    }







    //recalculate relatively screenspace thickess of the highlight, so it looks same on different screen sizes
    void RecalculateHighlightThickness() {

        // The highlight is kept only while the panel is active with no linked sheet or with the
        // link toggle off, no drag is running, and the builder clips; in any other case it is
        // turned off every frame.
        if (IsActive() && ( (sheet==null) || linkSheet.IsOff))
        {
            if(dragging == DragState.None && builder!=null && builder.Clipping) {
                float distance = Mathf.Abs(Vector3.Dot(mainCameraTransform.position - cutTransform.position, cutTransform.forward));
                // Example: 25 units from the plane with cutHighlightThickness 2 gives sqrt(25) * 2
                // * 0.1 = 1.0.
                float thickness = (Mathf.Sqrt(distance) * cutHighlightThickness) * 0.1f;
                builder.SetClippingHighlightThickness(thickness);
                return;
            }
        }
        if(builder!=null) {
            builder.TurnOffClippingHighlight();
        }
    }

    /// <summary>
    /// Hides or shows the move gizmo and the cut container, together with its attach and cylinder
    /// children.
    /// </summary>
    void ToggleGizmosVisibility(bool visible) {
        moveObject.gameObject.SetActive(visible);
        cutContainer.SetActive(visible);
        if(builder!=null) {
            builder.renderDisableScreenshotRequest();
        }
    }

    /// <summary>
    /// The highlight is refreshed before the active check so it is turned off even while the panel
    /// is closed.
    /// </summary>
    void Update() {

        RecalculateHighlightThickness();

        if(!isActive) {
            return;
        }

        // On the press frame GetMouseButton is also true, so a gizmo picked here starts moving in
        // the same Update.
        if(dragging == DragState.None && Input.GetMouseButtonDown(0)) {
            SelectControlUnderMouse();
        }
        if(dragging != DragState.None && Input.GetMouseButton(0)) {
            Drag();
        }
        if(dragging != DragState.None && Input.GetMouseButtonUp(0)) {
            FinishDrag();
        }

        // The on-screen clamp runs only between drags so it never fights the mouse.
        if(dragging == DragState.None) {
            KeepCutGizmoOnScreen();
        }

        // Runs last so the gizmos follow the final cut position of this frame.
        UpdateObjectsPositionAndScale();
    }

    /// <summary>
    /// Pulls the cut back along its own plane when its projection leaves a 40-pixel margin of the
    /// UI area.
    /// </summary>
    void KeepCutGizmoOnScreen() {
        float margin = 40;
        Vector3 screenPos = aux.UnityHelpers.Camera3d.WorldToScreenPoint(cutTransform.position);
        screenPos = aux.UnityHelpers.AdoptCameraToUI(screenPos);
        Vector3 newScreenPos = screenPos;
        newScreenPos.x = Mathf.Min(newScreenPos.x, aux.UnityHelpers.ui3ScreenWidth - margin);
        newScreenPos.x = Mathf.Max(newScreenPos.x, margin);
        // The upper limit for y also subtracts 48 and 33 pixels in addition to the margin.
        newScreenPos.y = Mathf.Min(newScreenPos.y, aux.UnityHelpers.ui3ScreenHeight - 48 - 33 - margin);
        newScreenPos.y = Mathf.Max(newScreenPos.y, margin);
        newScreenPos.z = 0;
        // The cut moves only when clamping changed x or y.
        if(newScreenPos.x != screenPos.x || newScreenPos.y != screenPos.y) {
            newScreenPos = aux.UnityHelpers.AdoptUIToCamera(newScreenPos);
            Ray newRay = aux.UnityHelpers.Camera3d.ScreenPointToRay(newScreenPos);
            // The ray must meet the plane at an angle of about 71 degrees or less from the normal
            // (cosine above 0.32); flatter rays would push the cut far away.
            float pow = Mathf.Abs(Vector3.Dot(newRay.direction, cutTransform.forward));
            if(pow > 0.32f) {
                Plane plane = new Plane(cutTransform.forward, cutTransform.position);
                float distance;
                if(plane.Raycast(newRay, out distance)) {
                    cutTransform.position = newRay.origin + newRay.direction * distance;
                }
            }
        }
    }

    /// <summary>
    /// Picking the attach gizmo turns section clipping off at once; FinishDrag applies the new
    /// plane when the button is released.
    /// </summary>
    void SelectControlUnderMouse() {
        GameObject obj = RaycastOnControlObject(aux.UnityHelpers.camera3dMousePosition);
        if(obj != null) {
            if(obj == moveObject.gameObject) {
                dragging = DragState.Move;
                SetSelectedGizmoColors();
            } else if(obj == attachObject) {
                builder.DisableSectionClipping(false);
                dragging = DragState.Attach;
                SetSelectedGizmoColors();
            }
        }

    }

    void SetSelectedGizmoColors() {
        ToggleGizmosColor(true);
    }

    void SetDefaultGizmoColors() {
        ToggleGizmosColor(false);
    }

    /// <summary>
    /// All three gizmo parts share one color; selected and default differ only in which serialized
    /// color is used.
    /// </summary>
    void ToggleGizmosColor(bool selected) {
        Color color = selected ? gizmoColorSelected : gizmoColor;
        moveObject.SetColor(color);
        attachObjectMaterial.color = color;
        cylinderMaterial.color = color;
    }

    /// <summary>
    /// The translucent scene plane is visible only while a drag runs; FinishDrag hides it.
    /// </summary>
    void Drag() {
        if(!scenePlane.activeSelf) {
            scenePlane.SetActive(true);
        }
        if(dragging == DragState.Move) {
            MoveCutByMousePos();
        } else if(dragging == DragState.Attach) {
            PositionCutByScreenPos(aux.UnityHelpers.camera3dMousePosition);

        }

    }

    /// <summary>
    /// Applies the plane once more, so an Attach drag, which never clips while moving, takes effect
    /// here.
    /// </summary>
    void FinishDrag() {
        scenePlane.SetActive(false);
        CutByPlane();
        dragging = DragState.None;
        SetDefaultGizmoColors();
    }


    /// <summary>
    /// Only colliders on the section-cut layer within the far clip distance are tested, so scene
    /// geometry cannot block gizmo picking.
    /// </summary>
    GameObject RaycastOnControlObject(Vector3 screenPos) {
        if(aux.UnityHelpers.Camera3d == null) {
            return null;
        }
        Ray ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if(Physics.Raycast(ray, out hit, aux.UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut)) {
            return hit.collider.gameObject;
        }

        return null;
    }

    /// <summary>
    /// Moves the cut along its normal to the point on the normal line through the move gizmo that
    /// is closest to the mouse ray.
    /// </summary>
    void MoveCutByMousePos() {
        Ray pointRay = aux.UnityHelpers.Camera3d.ScreenPointToRay(aux.UnityHelpers.camera3dMousePosition);

        Vector3 planeNormal = cutTransform.forward;
        Vector3 linePoint = pointRay.origin;
        Vector3 lineVec = pointRay.direction;
        // The double cross product gives a vector perpendicular to the ray that lies in the plane
        // spanned by the normal and the ray; the plane through the ray with this normal is
        // intersected with the normal line.
        Vector3 vectorNotParallelToPlaneNormal = Vector3.Cross(Vector3.Cross(planeNormal, lineVec), lineVec);
        Vector3 vectorParallelToPlaneNormal = vectorNotParallelToPlaneNormal.normalized;

        float D = -Vector3.Dot(vectorParallelToPlaneNormal, linePoint);
        float divider = Vector3.Dot(vectorParallelToPlaneNormal, planeNormal);

        // The divider nears zero when the mouse ray runs almost along the normal, and the move is
        // skipped for that frame.
        if(Math.Abs(divider) < 0.00001f) {
            Debug.LogWarning("close to zero");
        } else {
            // t is the signed distance along the normal from the gizmo to that intersection; the
            // gizmo and the cut are both shifted by it.
            float t = -(D + Vector3.Dot(vectorParallelToPlaneNormal, moveObjectTransform.position)) / divider;

            Vector3 movingVector = t * planeNormal;

            //move cut gizmo
            moveObjectTransform.position += movingVector;
            cutTransform.position += movingVector;
            // The sheet is carried along only while the link toggle is on.
            if(IsLinked2Sheet() && linkSheet.CurrentState==1) {
                sceneSheet.MoveSheet(movingVector);
            }

            RecalculatePlanePosition();

            CutByPlane();
        }

    }

    /// <summary>
    /// Slides the cut along its normal until the plane passes through the linked sheet's position.
    /// </summary>
    void PositionSceneCutBySheetCut() {
        if(IsLinked2Sheet()) {
            Plane plane = new Plane(cutTransform.forward, cutTransform.position);
            Ray ray = new Ray(sheet.position, cutTransform.forward);
            float param;
            // The return value is ignored because Unity's Plane.Raycast also gives a negative
            // distance when the plane lies behind the ray; either sign yields the offset to the
            // sheet.
            plane.Raycast(ray, out param);
            // A distance of exactly zero means the sheet is already on the plane, or the ray is
            // parallel to it, and nothing moves.
            if(param!=0) {
                Vector3 offset = -ray.direction * param;
                cutTransform.position += offset;
                moveObjectTransform.position += offset;
                RecalculatePlanePosition();
                CutByPlane();

            }
        }
    }

    /// <summary>
    /// Resizes the visual plane to fit the builder's scene bounds at the cut's current position and
    /// orientation.
    /// </summary>
    void RecalculatePlanePosition() {
        SceneBuilder2.QuantizedBvh bvh = builder.GetBvhObjects();
        Vector3[] vertices = CalculatePlane(cutTransform.position, cutTransform.forward, bvh.m_bvhAabbMin, bvh.m_bvhAabbMax);
        scenePlaneFilter.mesh.vertices = vertices;
        scenePlaneBordersFilter.mesh.vertices = vertices;
        scenePlaneFilter.mesh.RecalculateBounds();
        scenePlaneBordersFilter.mesh.RecalculateBounds();
    }

    /// <summary>
    /// Raycasts the scene (gizmo and marker layers excluded) and, on a hit, seats the cut on the
    /// surface; on a miss the cut stays unchanged and false is returned.
    /// </summary>
    bool PositionCutByScreenPos(Vector3 screenPos) {
        if(aux.UnityHelpers.Camera3d == null) {
            return false;
        }
        Ray ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(screenPos);
        SceneBuilder2.RaycastHitObj hit;
        bool hitFound = builder.Raycast_noCheckForTransparency(ray, out hit, aux.UnityHelpers.Camera3d.farClipPlane, layerScene);
        if(hitFound) {
            // The normal is flipped for back-face hits.
            int side = hit.backface ? -1 : 1;
            Vector3 normal = hit.normal * side;
            cutTransform.forward = normal;
            cutTransform.position = cutTransform.forward * planedelta + hit.point;
            RecalculatePlanePosition();
            builder.renderDisableScreenshotRequest();
        }
        return hitFound;
    }

    /// <summary>
    /// The cut faces straight up, so the plane starts horizontal.
    /// </summary>
    void PositionCutAtScreenCenter() {
        ToggleGizmosVisibility(true);
        Vector3 hitPoint;
        Vector3 offset;
        Ray ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(new Vector3(aux.UnityHelpers.Width3d / 2f, aux.UnityHelpers.Height3d / 2f, 0));
        // With a scene hit at the center the cut goes two thirds of the way to it, for example 20
        // units for a hit 30 units away; with no hit it goes 14 units ahead.
        if(aux.UnityHelpers.Raycast(ray, out hitPoint, aux.UnityHelpers.Camera3d.farClipPlane, layerScene)) {
            offset = (hitPoint - mainCameraTransform.position) * 2f / 3f;
        } else {
            float defaultDistance = 14f;
            offset = defaultDistance * mainCameraTransform.forward;
        }
        cutTransform.position = mainCameraTransform.position + offset;
        Vector3 direction = Vector3.up;
        cutTransform.LookAt(cutTransform.position + direction);
        RecalculatePlanePosition();
    }

    /// <summary>
    /// Keeps the gizmos a roughly constant on-screen size by scaling with the square root of the
    /// camera distance.
    /// </summary>
    void UpdateObjectsPositionAndScale() {
        if(moveObject.gameObject.activeSelf) {
            RecalculateSize(mainCameraTransform.position, moveObjectTransform, moveGizmoSize);
            float distance = (moveObjectTransform.position - mainCameraTransform.position).magnitude;
            // The distance is taken from the gizmo's position before this move; for example, 10
            // units with moveGizmoDistance 40 places the gizmo sqrt(4) = 2 units above the cut.
            moveObjectTransform.position = cutTransform.position + cutTransform.forward * Mathf.Sqrt(distance * moveGizmoDistance / 100f);
            moveObjectTransform.LookAt(cutTransform.position);
            float length = (cutTransform.position - moveObject.rightConeTransform.position).magnitude;
            // The cylinder's length spans the cut to the gizmo's cone; for example, at 10 units
            // with lineThickness 2 its cross-section is 10 * 0.02 * 0.01 = 0.002.
            float thickness = distance * (lineThickness / 100f) * 0.01f;
            cylinderObjectTransform.localScale = new Vector3(thickness, thickness, length);
        }
        if(attachObject.activeSelf) {
            RecalculateSize(mainCameraTransform.position, attachObjectTransform, attachGizmoSize);
        }
    }

    /// <summary>
    /// Example: an object 10 units away with the default factor 15 gets uniform scale sqrt(1.5),
    /// about 1.22.
    /// </summary>
    public static void RecalculateSize(Vector3 camPos, Transform obj, float sizeKoeff = 15) {
        Vector3 toObject = obj.position - camPos;
        float scale = Mathf.Sqrt(toObject.magnitude * sizeKoeff / 100f);
        obj.localScale = new Vector3(scale, scale, scale);
    }

    /// <summary>
    /// The attach gizmo and the cylinder are parented to the cut container, so hiding the container
    /// hides them; the move gizmo and the scene plane are separate root objects.
    /// </summary>
    void CreateSectionCutObjects() {
        cutContainer = new GameObject("SectionCutContainer");
        cutTransform = cutContainer.transform;

        // Only the root objects of the move and attach gizmos are put on the section-cut layer.
        moveObject = Instantiate<GameObject>(moveObjectPrefab.gameObject).GetComponent<SectionCutMoveObject>();
        moveObjectTransform = moveObject.gameObject.transform;
        moveObject.gameObject.layer = layerSectionCut;

        attachObject = Instantiate<GameObject>(attachObjectPrefab);
        attachObject.layer = layerSectionCut;
        attachObjectTransform = attachObject.transform;
        attachObjectTransform.parent = cutTransform;
        attachObjectTransform.localPosition = Vector3.zero;
        attachObjectTransform.localRotation = Quaternion.identity;
        MeshRenderer attachRenderer = attachObject.GetComponentInChildren<MeshRenderer>();
        attachObjectMaterial = attachRenderer.material;

        scenePlane = new GameObject("SectionCutPlane");
        scenePlaneFilter = scenePlane.AddComponent<MeshFilter>();
        scenePlaneFilter.mesh = CreatePlane();
        // The second triangle pair repeats the first in reverse winding, so the quad renders from
        // both sides.
        scenePlaneFilter.mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3, 3, 2, 0, 2, 1, 0 };
        MeshRenderer planeRenderer = scenePlane.AddComponent<MeshRenderer>();
        planeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        planeRenderer.receiveShadows = false;
        planeRenderer.material.shader = Shader.Find("Daltalia/SimpleTexture");
        Color planeColor = Color.blue;
        planeColor.a = 0.1f;
        planeRenderer.material.color = planeColor;

        // The border object is a copy of the plane whose mesh indices are replaced by a closed
        // line strip through the four corners; RecalculatePlanePosition keeps both meshes'
        // vertices equal.
        GameObject borders = Instantiate<GameObject>(scenePlane);
        scenePlaneBordersFilter = borders.GetComponent<MeshFilter>();
        borders.transform.parent = scenePlane.transform;
        borders.GetComponent<MeshFilter>().mesh.SetIndices(new int[] { 0, 1, 2, 3, 0 }, MeshTopology.LineStrip, 0);
        Color bordersColor = Color.blue;
        bordersColor.a = 0.8f;
        borders.GetComponent<MeshRenderer>().material.color = bordersColor;
        // The plane and its borders start hidden; Drag shows them.
        scenePlane.SetActive(false);

        cylinderObject = Instantiate<GameObject>(cylinderPrefab);
        cylinderMaterial = cylinderObject.GetComponentInChildren<MeshRenderer>().material;
        cylinderObjectTransform = cylinderObject.transform;
        cylinderObjectTransform.parent = cutTransform;
    }

    /// <summary>
    /// Unit quad centred on the origin in the XY plane, with two triangles and recalculated
    /// normals.
    /// </summary>
    public static Mesh CreatePlane() {
        float half = 0.5f;
        Mesh mesh = new Mesh();
        mesh.vertices = new Vector3[] { new Vector3(-half, -half, 0), new Vector3(half, -half, 0), new Vector3(half, half, 0), new Vector3(-half, half, 0) };
        mesh.uv = new Vector2[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateNormals();
        return mesh;
    }

    Mesh CreateBorders() {
        float half = 0.5f;
        Mesh mesh = new Mesh();
        mesh.vertices = new Vector3[] { new Vector3(-half, -half, 0), new Vector3(half, -half, 0), new Vector3(half, half, 0), new Vector3(-half, half, 0) };
        mesh.uv = new Vector2[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        mesh.SetIndices(new int[] { 0, 1, 2, 3, 0 }, MeshTopology.LineStrip, 0);
        return mesh;
    }

    /// <summary>
    /// Builds a parallelogram in the cut plane sized to the scene box. It picks two in-plane edges,
    /// centers them on the box, and moves that center along the normal onto planePosition.
    /// </summary>
    Vector3[] CalculatePlane(Vector3 planePosition, Vector3 planeNormal, Vector3 min, Vector3 max) {
        Vector3 size = max - min;
        // Each call returns a direction within the plane that lies in one coordinate plane, for
        // example YZ, stretched to span the box along one of the two axes.
        Vector2 intersectionYZ = minIntersection(planeNormal.y, planeNormal.z, size.y, size.z);
        Vector3 edgeYZ = new Vector3(0, intersectionYZ.x, intersectionYZ.y);
        Vector2 intersectionXZ = minIntersection(planeNormal.x, planeNormal.z, size.x, size.z);
        Vector3 edgeXZ = new Vector3(intersectionXZ.x, 0, intersectionXZ.y);
        Vector2 intersectionXY = minIntersection(planeNormal.x, planeNormal.y, size.x, size.y);
        Vector3 edgeXY = new Vector3(intersectionXY.x, intersectionXY.y, 0);
        Vector3 side1;
        Vector3 side2;
        // The pair YZ and XZ is used when their angle exceeds 60 degrees (|cos| under 0.5);
        // otherwise XZ and XY are used.
        if(Mathf.Abs(Vector3.Dot(edgeYZ.normalized, edgeXZ.normalized)) < 0.5) {
            side1 = edgeYZ;
            side2 = edgeXZ;
        } else {
            side1 = edgeXZ;
            side2 = edgeXY;
        }
        Vector3 diagonal = side1 + side2;
        Vector3 center = (max + min) / 2f;
        Vector3 origin = center - diagonal / 2f;
        // Only the component of the offset along the normal is applied, so the quad stays centred
        // on the box in the plane's own directions.
        origin += planeNormal * Vector3.Dot(planePosition - center, planeNormal);
        return new Vector3[] { origin, side1 + origin, diagonal + origin, side2 + origin };
    }

    /// <summary>
    /// Both candidates satisfy A*x + B*y = 0; the shorter is returned. Example: A=1, B=1, boxA=4,
    /// boxB=2 gives (4,-4) and (-2,2), so (-2,2) is chosen.
    /// </summary>
    Vector2 minIntersection(float A, float B, float boxA, float boxB) {
        Vector2 alongA = new Vector2(boxA, -A * boxA / B);
        Vector2 alongB = new Vector2(-B * boxB / A, boxB);
        return alongA.sqrMagnitude < alongB.sqrMagnitude ? alongA : alongB;
    }

}
