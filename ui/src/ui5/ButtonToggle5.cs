/*
 * Toggle variant that mirrors the inherited interactable state onto a Button and re-raises that
 * button's clicks through its own clickCallback event.
 */
using System;
using UnityEngine.UI;
using UnityEngine;
using iTween5 = iTween;

namespace ui5 {
    public class ButtonToggle5 : ToggleInteractable5 {
        private Button _button;
        /// <summary>
        /// Looks for a Button on this object first, then in children, and caches the first one
        /// found.
        /// </summary>
        private Button button {
            get {
                if(null == _button) {
                    _button = GetComponent<Button>();
                }
                if(null == _button) {
                    _button = GetComponentInChildren<Button>();
                }
                return _button;
            }
            set {
                _button = value;
            }
        }
        private Action clickCallbackHandler;
        public event Action clickCallback {
            add {
                clickCallbackHandler += value;
            }
            remove {
                clickCallbackHandler -= value;
            }
        }

        /// <summary>
        /// Rect of the resolved button, which may be a child rather than this object.
        /// </summary>
        public RectTransform Rect {
            get {
                return button.transform as RectTransform;
            }
        }

        protected override void OnValidate() {
            base.OnValidate();
        }

        protected override void Awake() {
            base.Awake();
            button.onClick.AddListener(OnClick);
		}

        private void OnClick() {
            if(clickCallbackHandler != null) {
                clickCallbackHandler();
            }
        }

        protected override void RefreshView() {
            // Reads the cached field rather than the property, so a refresh before Awake does no
            // lookup and leaves the view alone until the button is resolved.
            if(!(null == _button)) {
				button.interactable = _interactable;
            }
        }
    }
}
