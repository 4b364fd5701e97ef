/*
 * MonoBehaviour around a required ToggleButton that shows one filter value and reports clicks as
 * EventModifiers through OnSelected. Refresh and Reset push the on/off state into the button.
 * Reset also drops every OnSelected subscriber, so a reused instance starts with no listeners.
 */
using System;
using iGUI;
using UnityEngine;

namespace ui.screens.gallery {
    [RequireComponent(typeof(ui.common.ToggleButton))]
    public sealed class ValueOfFilterView : MonoBehaviour {
        public const float Height = 48;

        private ui.common.ToggleButton Holder;

        public event Action<EventModifiers> OnSelected;

        void Awake() {
            Holder = GetComponent<ui.common.ToggleButton>();
            // On touch platforms a single tap is reported as if Control were held, and a double
            // tap goes to the matching FireOnSelected overload. Elsewhere both the plain and the
            // detailed click callbacks are wired.
            if (TouchInput.TouchablePlatform) {
                Holder.clickCallback += () => { FireOnSelected(EventModifiers.Control); };
                Holder.doubleClickCallback += FireOnSelected;
            }
            else {
                Holder.clickCallback += FireOnSelected;
                Holder.clickCallbackWithDetails += FireOnSelected;
            }
        }

        public void Refresh(string value, bool selected, float y, int order) {
            Holder.Title = value;
            Holder.positionAndSize.y = y;
            Holder.order = order;
            if (selected) {
                Holder.On();
            }
            else {
                Holder.Off();
            }
        }

        public void Reset(bool selected) {
            OnSelected = null;
            if (selected) {
                Holder.On();
            }
            else {
                Holder.Off();
            }
        }

        void FireOnSelected() {
            FireOnSelected(null);
        }

        void FireOnSelected(ui.common.EventWrapper e) {
            // A null wrapper, as passed by the parameterless overload, counts as no modifiers.
            var modifiers = e == null ? EventModifiers.None : e.Modifiers;
            FireOnSelected(modifiers);
        }

        void FireOnSelected(EventModifiers modifiers) {
            if (OnSelected != null) {
                OnSelected(modifiers);
            }
        }
    }
}
