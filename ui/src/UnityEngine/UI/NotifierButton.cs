/*
 * Button that also raises plain Action callbacks on pointer down, up, enter and exit, each one
 * called after the base Button has handled the event.
 */
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public sealed class NotifierButton : Button {
        /// <summary>
        /// Public fields, not events, so any code can assign, replace or clear them; a null field
        /// just skips that notification.
        /// </summary>
        public Action onPointerDown;
        public Action onPointerUp;
        public Action onPointerEnter;
        public Action onPointerExit;

        public NotifierButton() {
        }

        public override void OnPointerDown(PointerEventData eventData) {
            base.OnPointerDown(eventData);
            if(onPointerDown != null) {
                onPointerDown();
			}
		}

		public override void OnPointerUp(PointerEventData eventData) {
			base.OnPointerUp(eventData);
            if(onPointerUp != null) {
                onPointerUp();
            }
        }

        public override void OnPointerEnter(PointerEventData eventData) {
            base.OnPointerEnter(eventData);
            if(onPointerEnter != null) {
                onPointerEnter();
            }
        }

        public override void OnPointerExit(PointerEventData eventData) {
            base.OnPointerExit(eventData);
            if(onPointerExit != null) {
                onPointerExit();
            }
        }
    }
}
