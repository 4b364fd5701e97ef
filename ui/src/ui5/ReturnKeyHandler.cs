/*
 * Clicks the target button when Return or keypad Enter is pressed while the InputField on this
 * object is selected and visible.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(InputField))]
    public sealed class ReturnKeyHandler : MonoBehaviour
    {
        public InputField Holder { get; private set; }


        [SerializeField]
        private Button target;


        private void Start()
        {
            Holder = GetComponent<InputField>();
            // Without a target the component disables itself, so LateUpdate never runs.
            enabled = target != null;
        }


        private void LateUpdate()
        {
            // Only the focused field reacts, so several fields on screen can each target a
            // different button.
            if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject != Holder.gameObject)
            {
                return;
            }
            if (!UIHelper.IsVisible(Holder))
            {
                return;
            }
            if (!Input.GetKeyDown(KeyCode.KeypadEnter) && !Input.GetKeyDown(KeyCode.Return))
            {
                return;
            }
            target.onClick.Invoke();
        }
    }
}
