/*
 * Swaps the font and font size of a Text between an off pair and an on pair according to the
 * toggle state, also in edit mode.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [ExecuteInEditMode]
    public class FontToggle5 : Toggle5
    {
        [SerializeField]
        private UnityEngine.UI.Text elem;

        [SerializeField]
        private Font off;

        [SerializeField]
        private int offSize = 0;

        [SerializeField]
        private Font on;

        [SerializeField]
        private int onSize = 0;

        protected override void Awake()
        {
            base.Awake();
            // With no Text assigned, the component's own Text is used, and its current font and
            // size are copied to both states. Toggling then shows no change until other values are
            // set.
            if (elem == null)
            {
                elem = GetComponent<UnityEngine.UI.Text>();
                off = elem.font;
                on = elem.font;
                offSize = onSize = elem.fontSize;
            }
        }

        protected override void RefreshView()
        {
            if (elem == null)
            {
                elem = GetComponent<UnityEngine.UI.Text>();
            }
            if (elem == null)
            {
                return;
            }
            // A false _state picks the off pair; true picks the on pair.
            elem.font = !_state ? off : on;
            elem.fontSize = !_state ? offSize : onSize;
        }
    }
}
