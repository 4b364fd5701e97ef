/*
 * Switches a panel-wrapped TextControl between editable and disabled looks by swapping the panel
 * background color and the control's read-only flag.
 */
namespace ui.proxy
{
    using System;

    using UnityEngine;

    [Serializable]
    public class TextField : MonoBehaviour
    {
        [SerializeField]
        public iGUI.iGUIPanel container;

        [SerializeField]
        public ui.text.TextControl text;

        [SerializeField]
        public ui.common.Element stroke;

        [SerializeField]
        public ui.common.Element clear;

        [SerializeField]
        public Color disabledBackgroundColor;

        [SerializeField]
        public Color enabledBackgroundColor;

        public void Toggle(bool enabled)
        {
            container.backgroundColor = enabled ? enabledBackgroundColor : disabledBackgroundColor;

            if (!enabled)
            {
                // Clearing goes through Value, so the control's change callback fires if it held
                // text.
                this.text.Value = String.Empty;
            }

            this.text.readOnly = !enabled;
            // The stroke element is shown only in the disabled state.
            stroke.enabled = !enabled;
        }
    }
}
