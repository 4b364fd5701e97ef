/*
 * Pressing Enter in this GameObject's TextControl calls focus() on targetElement; the handler is
 * attached in Start.
 */
using UnityEngine;

namespace ui.text
{
    [RequireComponent(typeof(TextControl))]
    public class iGUIActionSetFocus : MonoBehaviour
    {
        [SerializeField] private TextControl targetElement;
        private TextControl checkedElement;

        void Start()
        {
            checkedElement = GetComponent<TextControl>();
            checkedElement.enterKeyCallback += e => targetElement.focus();
        }
    }
}
