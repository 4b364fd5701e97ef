/*
 * On touch platforms, renames the mouse inertia, mouse sensitivity and keyboard sensitivity labels
 * to rotation and movement wording in Awake; unassigned labels are skipped, and other platforms
 * keep their text.
 */
using UnityEngine;

public class iGUIChangeLabelesForTablets : MonoBehaviour {
    public iGUI.iGUILabel mouseInertia;
    public iGUI.iGUILabel mouseSensitivity;
    public iGUI.iGUILabel keyboardSensitivity;

    void Awake() {
        if( TouchInput.TouchablePlatform ) {
            if( mouseInertia != null ) {
                mouseInertia.label.text = "Rotation inertia";
            }

            if( mouseSensitivity != null ) {
                mouseSensitivity.label.text = "Rotation sensitivity";
            }

            if( keyboardSensitivity != null ) {
                keyboardSensitivity.label.text = "Movement sensitivity";
            }
        }
    }
}
