/*
 * Animates an element's height between a collapsed value and an expanded value. The collapsed flag
 * is stored as the base Animatable's original state, so setting Collapsed drives the animation.
 * From and Target swap on that flag: collapsing runs from the expanded height down to the
 * collapsed one, and expanding runs the other way.
 */
using System;
using application.logic;
using ui.common;

namespace ui.screens.gallery {
    public abstract class Expandable : Animatable {
        [NonSerialized]
        private bool _collapsed = true;

        /// <summary>
        /// Both heights start equal, so until Expand supplies a height, toggling the flag animates
        /// between the same value.
        /// </summary>
        float collapsedHeight = 48;
        float expandedHeight = 48;

        /// <summary>
        /// Returning false keeps the element shown while it rests collapsed in its original state.
        /// </summary>
        protected override bool HideInOriginalState {
            get { return false; }
        }

        protected override bool _originalState {
            get { return _collapsed; }
            set { _collapsed = value; }
        }

        public bool Collapsed {
            get { return OriginalState; }
            set { OriginalState = value; }
        }

        /// <summary>
        /// The new height is stored before the flag flips, so Target already reports it when the
        /// state changes.
        /// </summary>
        public virtual void Expand(float height) {
            expandedHeight = height;
            Collapsed = false;
        }

        protected float FromHeight {
            get { return Collapsed ? expandedHeight : collapsedHeight; }
        }

        protected float TargetHeight {
            get { return Collapsed ? collapsedHeight : expandedHeight; }
        }

        protected override object From {
            get { return FromHeight; }
        }

        protected override object Target {
            get { return TargetHeight; }
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
            if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX) {
                return;
            }
        }
    }
}
