/*
 * Turns an iGUI element on or off by platform, using one serialized flag per platform family. The
 * Windows and macOS flags cover both the player and the editor. Any platform not listed stays
 * enabled.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
	[RequireComponent(typeof(iGUIElement))]
    public sealed class ui3DisableAreaForPlatform : MonoBehaviour
    {
        private iGUIElement holder;

        [SerializeField]
        private bool isEnableddOnWindows = true;

        [SerializeField]
        private bool isEnabledOnOSX = true;

        [SerializeField]
        private bool isEnabledOnIOS = true;

        [SerializeField]
        private bool isEnabledOnAndroid = true;

        private bool IsEnabledOnCurrentPlatform
        {
            get
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.WindowsPlayer:
                    case RuntimePlatform.WindowsEditor:
                        return isEnableddOnWindows;

                    case RuntimePlatform.OSXPlayer:
                    case RuntimePlatform.OSXEditor:
                        return isEnabledOnOSX;

                    case RuntimePlatform.IPhonePlayer:
                        return isEnabledOnIOS;

                    case RuntimePlatform.Android:
                        return isEnabledOnAndroid;
                }

                return true;
            }
        }

        private void Start()
        {
            holder = GetComponent<iGUIElement>();
            // At runtime the component's enabled flag is set once, in Start.
            holder.enabled = IsEnabledOnCurrentPlatform;
        }

        private void OnValidate()
        {
            holder = GetComponent<iGUIElement>();
            // In the editor, each inspector change reapplies the flag through setEnabled, so the
            // preview matches the editor's own platform.
            holder.setEnabled(IsEnabledOnCurrentPlatform);
        }
    }
}
