/*
 * Applies a named color scheme to a Button by looking the colorScheme key up in
 * SchemeControllerBase.colorSchemes and mapping background normal, hover and passive colors to
 * normal, highlighted and pressed, and disabled. It runs at Start and on each inspector change.
 */
using UnityEngine;
using UnityEngine.UI;
using ui;

namespace ui5 {
    [RequireComponent(typeof(UnityEngine.UI.Button))]
    public class ButtonSchemeController : SchemeControllerBase {
        private UnityEngine.UI.Button button;

        public ButtonSchemeController() {
        }

        void Awake() {
            button = GetComponent<UnityEngine.UI.Button>();
        }

        void Start() {
            UpdateScheme();
        }

        /// <summary>
        /// OnValidate can run before Awake in the editor, so the button is fetched here too.
        /// </summary>
        void OnValidate() {
            if ( button == null ) {
                button = GetComponent<UnityEngine.UI.Button>();
            }
            UpdateScheme();
        }

        private void UpdateScheme() {
            if ( button == null ) {
                return;
            }
            SchemeControllerBase.ColorSchemeData schemeData;
            // An unknown scheme leaves the button's colors untouched.
            if ( SchemeControllerBase.colorSchemes.TryGetValue(colorScheme, out schemeData) ) {
                // ColorBlock is a struct, so it is copied, edited and assigned back.
                var colors = button.colors;
                colors.normalColor = schemeData.background.normalColor;
                colors.highlightedColor = schemeData.background.hoverColor;
                colors.pressedColor = schemeData.background.hoverColor;
                colors.disabledColor = schemeData.background.passiveColor;
                button.colors = colors;
            }
        }
    }
}
