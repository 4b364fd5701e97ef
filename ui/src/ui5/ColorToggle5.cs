/*
 * Shows a toggle's state by switching a Graphic's color between the on and off colors, also in
 * edit mode.
 */
using UnityEngine.UI;
using UnityEngine;

namespace ui5 {
    [ExecuteInEditMode]
    public class ColorToggle5 : Toggle5 {
        [SerializeField]
        private Graphic elem;
        [SerializeField]
        private Color off;
        [SerializeField]
        private Color on;

        public ColorToggle5() {
        }

        protected override void Awake() {
            base.Awake();

            // With no Graphic assigned, the one on this object is used and both colors start as
            // its current color, so toggling shows no change until they are set.
            if(elem == null) {
                elem = GetComponent<Graphic>();
                off = elem.color;
                on = elem.color;
            }
        }

        protected override void RefreshView() {
            if(elem == null) {
                elem = GetComponent<Graphic>();
            }
            if(null == elem) {
                return;
            }

            elem.color = _state ? on : off;
        }
    }
}
