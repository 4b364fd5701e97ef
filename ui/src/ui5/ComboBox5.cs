/*
 * Drop-down made of a Button and a RadioGroup5. The button flips the group's GameObject, which is
 * the only storage of the expanded state, and clicking an item closes it. While expanded and the
 * button is visible, LateUpdate closes the list on a left or right click that lands outside both
 * the list holder and the button. Subscribers to OnExpandedChanged hear each change made through
 * Expanded.
 */
using System;
using UnityEngine.UI;
using UnityEngine;

namespace ui5 {
    [RequireComponent(typeof(Button))]
    public class ComboBox5 : MonoBehaviour {
        protected Button expandButton;

        [SerializeField]
        private RadioGroup5 itemsGroup;
        public RadioGroup5 Items {
            get {
                return itemsGroup;
            }
        }

        protected virtual void Awake() {
            expandButton = GetComponent<Button>();
        }

        protected virtual void Start() {
            itemsGroup.OnItemClicked += (item) => {
                Expanded = false;
            };

            expandButton.onClick.AddListener(delegate {
                Expanded  = !Expanded;
            });
        }

        public bool Expanded {
            get {
                return itemsGroup.gameObject.activeSelf;
            }
            set {
                // Setting the current value does nothing and raises no event.
                if(Expanded == value) {
                    return;
                }
                itemsGroup.gameObject.SetActive(value);

                if (expandedChangedHandler != null) {
                    expandedChangedHandler(Expanded);
				}
            }
        }

        private Action<bool> expandedChangedHandler;
        public event Action<bool> OnExpandedChanged {
            add {
                expandedChangedHandler += value;
            }
            remove {
                expandedChangedHandler -= value;
            }
        }

        private bool IsExternalClick {
            get {
                // A middle press rules the click out, even together with left or right.
                if((!Input.GetMouseButtonDown(0) &&
                    !Input.GetMouseButtonDown(1)) ||
                    Input.GetMouseButtonDown(2)) {
                    return false;
                }
                // Clicks inside the list or on the button are left to their own handlers.
                if(RectTransformUtility.RectangleContainsScreenPoint(Items.Holder, Input.mousePosition)) {
                    return false;
                }
                RectTransform rt = expandButton.transform as RectTransform;
				if(RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition)) {
					return false;
				}
				return true;
			}
		}

		protected virtual void LateUpdate() {
			// Nothing is checked while the button is hidden or the list is closed.
			if(!UIHelper.IsVisible(expandButton) || !Expanded) {
				return;
			}
			if(IsExternalClick) {
				Expanded = false;
			}
        }
    }
}
