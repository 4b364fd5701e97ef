/*
 * Highlights by enabling the iGUIImage found on the same GameObject in Awake, and uses the base
 * IHighlighter state when no image was found.
 */
using iGUI;
using UnityEngine;
using ui.common;

namespace ui.moview.capture {
    /// <summary>
    /// Highlights preview image above given element
    /// </summary>
    [RequireComponent(typeof(iGUIImage))]
    public class PreviewHighlighter : IHighlighter {

        private iGUIImage image;

        void Awake() {
            image = GetComponent<iGUIImage>();
        }

        public override bool Hightlighted {
            get {
                return image != null ? image.enabled : base.Hightlighted;
            }
            protected set {
                // The getter reads image.enabled when an image exists, so this check compares
                // against the image, not a stored flag.
                if(Hightlighted == value) {
                    //  Do nothing if value is the same
                    return;
                }

                if(image != null) {
                    image.setEnabled(value);
                } else {
                    base.Hightlighted = value;
                }
            }
        }

        public override void HighLight() {
            // Returns early when already highlighted; Restore relies on the setter's equality
            // check instead.
            if(Hightlighted) {
                return;
            }
            Hightlighted = true;
        }

        public override void Restore() {
            Hightlighted = false;
        }
    }
}
