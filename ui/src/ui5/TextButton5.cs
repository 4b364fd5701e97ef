/*
 * Presents a button's click event and a label's text as properties of one component. Both the
 * button and label fields must be assigned before these properties are used.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;

namespace ui5
{
    [Serializable]
    public class TextButton5 : MonoBehaviour
    {
        public Button button;
        public Text label;

        public Button.ButtonClickedEvent onClick
        {
            get
            {
                return button.onClick;
            }
            set
            {
                button.onClick = value;
            }
        }

        public string text
        {
            get
            {
                return label.text;
            }
            set
            {
                label.text = value;
            }
        }
    }
}
