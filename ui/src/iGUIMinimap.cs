/*
 * Minimap screen that wires its zoom, close, toggle and level-list controls to public events and
 * delegates for other code to handle. Awake hooks the buttons and restores the rooms and grid
 * toggles from PlayerPrefs. Start subscribes to the levels list and re-lays out the panels when
 * the resolution changes or the holder is enabled. The right panel is placed instantly by
 * PositionTopAndRightPanel, but slides when toggled. The top panel's width always follows the
 * right panel's left edge. Open shows the screen, builds the level list if it is stale, and passes
 * in the camera's last height; Close only minimizes and disables the cursor area.
 */
using System.Collections.Generic;
using application.logic;
using iGUI;
using UnityEngine;
using ui.common;
using Screen = ui.common.Screen;
using aux;
using vim;
using Vector2 = UnityEngine.Vector2;

public class iGUIMinimap : Screen {

    [SerializeField]
    private iGUIPanel rightPanel;

    [SerializeField]
    private iGUIPanel topPanel;

    [SerializeField]
    private CursorArea handCursorArea;

    [SerializeField]
    private iGUILevelsList levelsScroll;

    [SerializeField]
    private iGUILabel currentLevelName;

    [SerializeField]
    public iGUIElement roomsLabelsContainer;

    [SerializeField]
    public iGUIElement gridLabelsContainer;

    [SerializeField]
    private List<iGUIElement> buttons;

    [SerializeField]
    private Element zoomInButton;

    [SerializeField]
    private Element zoomOutButton;

    [SerializeField]
    private ToggleButton eyeLevelOffset;

    [SerializeField]
    private ToggleButton roomsToggle;

    [SerializeField]
    private ToggleButton gridToggle;

    [SerializeField]
    private ToggleButton toggleRightPanelButton;

    [SerializeField]
    private Element closeButton;

    public event System.Action eyeLevelOffsetChanged;
    public event System.Action ZoomIn;
    public event System.Action ZoomOut;
    public event System.Action<vim.LevelDef> SelectLevelButtonClicked;
    public event System.Action SelectCurrentLevelButtonClicked;
    /// <summary>
    /// Plain delegate fields rather than events; callers here check them for null before invoking.
    /// </summary>
    public System.Action<bool> gridVisibilityChanged;
    public System.Action<bool> roomsVisibilityChanged;

    /// <summary>
    /// Duration of the right panel's slide, used by both show and hide.
    /// </summary>
    float rightPanelToggleTime = 0.5f;
    bool isRightPanelOpen;

    /// <summary>
    /// PlayerPrefs keys that keep the rooms and grid toggle states between sessions.
    /// </summary>
    string roomsEnabledSaveString = "MinimapRoomsEnabled";
    string gridEnabledSaveString = "MinimapGridEnabled";
    
    protected override void ProcessStateChanging(ScreensEnum @from, ScreensEnum to) {
            
    }

    protected override void Awake() {
        base.Awake();

        zoomInButton.clickCallback += ZoomIN;
        zoomOutButton.clickCallback += ZoomOUT;

        toggleRightPanelButton.clickCallback += () => {
            ToggleRightPanel();
            // Runs after ToggleRightPanel has flipped isRightPanelOpen, so the button shows the
            // new state.
            toggleRightPanelButton.CurrentState = IsRightPanelOpen() ? (int)ToggleButton.State.On : (int)ToggleButton.State.Off;
        };

        closeButton.clickCallback += () => {
            // Close only reverts the features state while the map screen is the current one.
            if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN) {
                Singleton<FeaturesController>.Instance.RevertState();
            }
        };

        // Unlike rooms and grid, eye level offset is not stored and starts On on every Awake.
        eyeLevelOffset.CurrentState = (int)ToggleButton.State.On;
        eyeLevelOffset.clickCallback += () => {
            eyeLevelOffset.Toggle();
        };
        eyeLevelOffset.CurrentStateChanged += state => eyeLevelOffsetChanged();

        // Defaults to On when nothing is stored yet. The state is set before the change handler is
        // attached, so loading it does not write it back or raise roomsVisibilityChanged.
        roomsToggle.CurrentState = PlayerPrefs.GetInt(roomsEnabledSaveString, (int)ToggleButton.State.On);
        roomsToggle.clickCallback += () => { roomsToggle.Toggle(); };
        // Each change is saved to PlayerPrefs before listeners hear of it.
        roomsToggle.CurrentStateChanged += state => {
            PlayerPrefs.SetInt(roomsEnabledSaveString, state);
            if (roomsVisibilityChanged != null) {
                roomsVisibilityChanged(roomsToggle.IsOn);
            }
        };

        gridToggle.CurrentState = PlayerPrefs.GetInt(gridEnabledSaveString, (int)ToggleButton.State.On);
        gridToggle.clickCallback += () => { gridToggle.Toggle(); };
        gridToggle.CurrentStateChanged += state => {
            PlayerPrefs.SetInt(gridEnabledSaveString, state);
            if (gridVisibilityChanged != null) {
                gridVisibilityChanged(gridToggle.IsOn);
            }
        };
    }

    protected override void Start() {
        base.Start();
        // The panel is treated as open on start, matching the layout Refresh and Open apply.
        isRightPanelOpen = true;
        levelsScroll.SelectLevelButtonClicked += HandleSelectLevelButtonClicked;
        levelsScroll.SelectCurrentLevelButtonClicked += HandleSelectCurrentLevelButtonClicked;
        levelsScroll.LevelSelected += HandleLevelSelected;
        Events.Subscribe<ResolutionChange>(OnResolutionChange);
        // Re-lays out the panels whenever the holder is enabled, since the screen size may have
        // changed while it was hidden.
        Holder.enableCallback += e => Refresh();
    }

    public bool IsRoomsEnabled() { return roomsToggle.IsOn; }
    public bool IsGridEnabled() { return gridToggle.IsOn; }

    public bool IsEyeLevelOffsetOn() { return eyeLevelOffset.CurrentState == (int)ToggleButton.State.On; }

    private void OnResolutionChange(ResolutionChange ev) {
        Refresh();
    }

    private void Refresh() {
        PositionTopAndRightPanel(isRightPanelOpen);
        // The cursor area is made one screen wide and shifted left by that same width.
        handCursorArea.area.setWidth(UnityHelpers.ui3ScreenWidth);
        handCursorArea.area.setX(-UnityHelpers.ui3ScreenWidth);
    }

    /// <summary>
    /// Sets positions at once, without animation. For example, with a screen 1280 wide and a panel
    /// 300 wide, open gives x = 980 and a top panel 980 wide; closed gives x = 1280 and a
    /// full-width top panel.
    /// </summary>
    private void PositionTopAndRightPanel(bool open) {
        float x;
        if(open) {
            x = UnityHelpers.ui3ScreenWidth - rightPanel.positionAndSize.width;
        } else {
            x = UnityHelpers.ui3ScreenWidth - 0;            
        }
        rightPanel.setX(x);
        topPanel.setWidth(x);
        rightPanel.setHeight(UnityHelpers.ui3ScreenHeight);
        rightPanel.setY(0);
    }

    private void HandleLevelSelected(LevelElementBase level) {
        currentLevelName.label.text = level.Name;
    }

    public bool IsRightPanelOpen() {
        return isRightPanelOpen;
    }

    public bool IsPointOnRightPanel(Vector2 screenPos) {
        if(!IsRightPanelOpen()) {
            return false;
        }

        // Only the x coordinate is checked; for example, with the numbers above any point with x
        // over 980 counts, whatever its y.
        return screenPos.x > UnityHelpers.ui3ScreenWidth - rightPanel.positionAndSize.width;
    }

    public void Open() {
        Statistics.AddStat(StatActionType.Map);
        Minimized = false;
        PositionTopAndRightPanel(isRightPanelOpen);
        handCursorArea.Enable();
        // Builds the level list only when it is marked stale, so reopening after the first build
        // reuses it.
        levelsScroll.Create();
        levelsScroll.SetCurrentHeight(Singleton<MinimapController>.Instance.LastCameraHeight());
    }

    public void Close() {
        Minimized = true;
        handCursorArea.Disable();
    }

    public void ZoomIN() {
        if(ZoomIn != null) {
            ZoomIn();
        }
    }

    public void ZoomOUT() {
        if(ZoomOut != null) {
            ZoomOut();
        }
    }

    public void ToggleRightPanel() {
        if(isRightPanelOpen) {
            HideRightPanel();
        } else {
            ShowRightPanel();
        }
        // The flag flips only after the slide has started, so IsRightPanelOpen reports the new
        // state while the panel is still moving.
        isRightPanelOpen = !isRightPanelOpen;
    }

    void HideRightPanel() {
        // Slides the panel just past the right screen edge and widens the top panel to the full
        // screen.
        var panelPos = rightPanel.positionAndSize;
        panelPos.x = UnityHelpers.ui3ScreenWidth;
        rightPanel.moveTo(panelPos, rightPanelToggleTime);

        var topPanelPos = topPanel.positionAndSize;
        topPanelPos.width = UnityHelpers.ui3ScreenWidth;
        topPanel.moveTo(topPanelPos, rightPanelToggleTime);
    }

    void ShowRightPanel() {
        var panelPos = rightPanel.positionAndSize;
        // Slides the panel back so its right edge meets the screen edge, and shrinks the top panel
        // to end where the panel begins.
        panelPos.x = UnityHelpers.ui3ScreenWidth - rightPanel.positionAndSize.width;
        rightPanel.moveTo(panelPos, rightPanelToggleTime);

        var topPanelPos = topPanel.positionAndSize;
        topPanelPos.width = UnityHelpers.ui3ScreenWidth - rightPanel.positionAndSize.width;
        topPanel.moveTo(topPanelPos, rightPanelToggleTime);
    }

    public bool IsClickOnButtons(Vector2 mousePos) {
        // True if any listed button's unscaled absolute rect contains the point.
        return buttons.Exists(b => b.getAbsoluteRectNonScaled().Contains(mousePos));
    }

    public void SelectLevel(LevelDef level) {
        // If the list is not built yet, selection waits for the next rebuild.
        levelsScroll.SelectLevel(level);
    }
    public void SelectCurrentLevel() {
        levelsScroll.SelectCurrentLevel();
    }

    private void HandleSelectLevelButtonClicked(vim.LevelDef obj) {
        if(SelectLevelButtonClicked != null) {
            SelectLevelButtonClicked(obj);
        }
    }

    private void HandleSelectCurrentLevelButtonClicked() {
        if(SelectCurrentLevelButtonClicked != null) {
            SelectCurrentLevelButtonClicked();
        }
    }
}
