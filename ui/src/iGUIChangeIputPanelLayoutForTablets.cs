/*
 * On touch platforms, switches the input panel to its mobile layout in Awake: the PC buttons and
 * navigation mode are disabled, and the mobile buttons, top gap and zoom sensitivity are enabled.
 * Unassigned fields are skipped, and other platforms keep the layout as built.
 */
using UnityEngine;

public class iGUIChangeIputPanelLayoutForTablets : MonoBehaviour {
    public iGUI.iGUIElement navigationMode;
    public iGUI.iGUIElement mobileTopGap;
    public iGUI.iGUIElement zoomSensitivity;
    public iGUI.iGUIElement buttonsPC;
    public iGUI.iGUIElement buttonsMobile;

    void Awake() {
        if( TouchInput.TouchablePlatform ) {
            if( buttonsPC != null ) {
                buttonsPC.setEnabled( false );
            }

            if( buttonsMobile != null ) {
                buttonsMobile.setEnabled( true );
            }

            if( navigationMode != null ) {
                navigationMode.setEnabled( false );
            }

            if( mobileTopGap != null ) {
                mobileTopGap.setEnabled( true );
            }

            if( zoomSensitivity != null ) {
                zoomSensitivity.setEnabled( true );
            }
        }
    }
	
}
