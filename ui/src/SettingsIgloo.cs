/*
 * Ties the Igloo settings panel to shared state: three toggle buttons act as a radio group that
 * picks the Igloo controller, and two toggles flip follow-rotation and the wide setting. Clicks
 * write to the bridge or settings objects, and the buttons are redrawn from those objects' change
 * events, so clicks and outside changes take the same path. Nothing is wired when Igloo mode is
 * inactive.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;

public class SettingsIgloo : MonoBehaviour {
    public static SettingsIgloo Instance { get { return aux.Singleton<SettingsIgloo>.Instance; } }

    [SerializeField]
    private iGUIToggleButtonController ViewerControlerMode;
    [SerializeField]
    private iGUIToggleButtonController GyroControllerMode;
    [SerializeField]
    private iGUIToggleButtonController XBOXControllerMode;
    [SerializeField]
    private iGUIToggleButtonController followRotationBtn;
    [SerializeField]
    private iGUIToggleButtonController toggleWideBtn;

    private IglooSpoutCamera3D iglooCamera;

    private List<iGUIToggleButtonController> radioGroup = new List<iGUIToggleButtonController>();

    private ViewerIglooControllerBridge settings
    {
        get
        {
            return Singleton<ViewerIglooControllerBridge>.Instance;
        }
    }

    private settings.Paramerters wideSettings
    {
        get
        {
            return Singleton<SettingsService>.Instance.CurrentSettings;
        }
    }

    void Start() {
        // A button's list position doubles as its controller state value, so this order must match
        // the numeric values of ViewerIglooControllerBridge.state.
        radioGroup.Add( ViewerControlerMode );
        radioGroup.Add( GyroControllerMode );
        radioGroup.Add( XBOXControllerMode );

        var igloo = Singleton<ViewerIglooControllerBridge>.Instance;
        if (!igloo.iglooModeIsActive) { // Igloo mode isn't supported
            return;
        }

        for( var i = 0; i < radioGroup.Count; i++ ) {
            // The loop variable is copied because a for variable is shared, so without this copy
            // every callback would see the final count.
            var index = i;
            radioGroup[i].clickCallback += ( iGUI.iGUIElement elem ) => {
                settings.IglooController = ( ViewerIglooControllerBridge.state ) index;
            };
        }
        followRotationBtn.clickCallback2 += followRotationBtnClick;
        toggleWideBtn.clickCallback2 += ToggleWideBtnClick;

        RefreshButtonsState();
        followRotationBtn.SetState( settings.IglooFollowRotation );
        toggleWideBtn.SetState( wideSettings.IglooWide );

        settings.OnIglooControllerChanged += OnControllerStateChanged;
        settings.OnIglooFollowRotationChanged += HandleIglooFollowRotationChanged;
        wideSettings.OnIglooWideChanged += HandleIglooWideChanged;
    }

    /// <summary>
    /// Removing a handler that was never added does nothing, so this also works when Start returned
    /// early.
    /// </summary>
    void OnDestroy() {
        settings.OnIglooControllerChanged -= OnControllerStateChanged;
        settings.OnIglooFollowRotationChanged -= HandleIglooFollowRotationChanged;
        wideSettings.OnIglooWideChanged -= HandleIglooWideChanged;
    }
    
    /// <summary>
    /// Only the default values are written here; the buttons are updated solely through the change
    /// handlers subscribed in Start.
    /// </summary>
    public void Reset() {
        wideSettings.IglooWide = true;
        settings.IglooFollowRotation = false;
        settings.IglooController = ViewerIglooControllerBridge.state.ViewerControler;
    }

    /// <summary>
    /// The event argument is ignored and the property is read again, so the button always mirrors
    /// the stored value.
    /// </summary>
    private void HandleIglooFollowRotationChanged( bool follow ) {
        followRotationBtn.SetState( settings.IglooFollowRotation );
    }

    private void followRotationBtnClick( iGUIToggleButtonController obj ) {
        settings.IglooFollowRotation = !settings.IglooFollowRotation;
    }

    private void HandleIglooWideChanged( bool wide ) {
        toggleWideBtn.SetState( wideSettings.IglooWide );
    }

    private void ToggleWideBtnClick( iGUIToggleButtonController obj ) {
        wideSettings.IglooWide = !wideSettings.IglooWide;
    }

    private void OnControllerStateChanged( ViewerIglooControllerBridge.state obj ) {
        RefreshButtonsState();
    }

    private void RefreshButtonsState() {
        var state = settings.IglooController;
        var index = ( int ) state;
        for( var i = 0; i < radioGroup.Count; i++ ) {
            // Exactly one button is on, the one whose position equals the state; a state outside 0
            // to 2 turns all three off.
            radioGroup[i].SetState( i == index );
        }
    }
    
}
