/*
 * On touch platforms, sets the global tooltip appear time to a fixed value in Awake.
 */
using UnityEngine;

public class ToolTipDelayer : MonoBehaviour {

  void Awake() {
      if( TouchInput.TouchablePlatform ) {
          iGUI.iGUIRoot.instance.tooltipAppearTime = 977616000;
      }
  }
}
