/*
 * Two-state toggle whose on and off looks are separate GameObjects. Clicking either button only
 * notifies subscribers, who decide whether to call SetState or Toggle.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui {
	public class ComplexToggleUI : MonoBehaviour {
		[SerializeField]
		private Button clickerOn;
		[SerializeField]
		private Button clickerOff;
		[SerializeField]
		private GameObject viewOn;
		[SerializeField]
		private GameObject viewOff;
		[SerializeField]
		private bool _state;

		private Action<ComplexToggleUI> clickCallbackHandler;
		public event Action<ComplexToggleUI> clickCallback {
			add {
				clickCallbackHandler += value;
			}
			remove {
				clickCallbackHandler -= value;
			}
		}

		void Awake() {
			clickerOn.onClick.AddListener(OnClick);
			// One Button may serve both states; subscribing it once keeps each click to a single
			// callback.
			if(clickerOn != clickerOff) {
				clickerOff.onClick.AddListener(OnClick);
			}
		}

		public void OnClick() {
			if (clickCallbackHandler != null) {
				clickCallbackHandler(this);
			}
		}

		/// <summary>
		/// Keeps the views matching the serialized state while editing in the inspector.
		/// </summary>
		void OnValidate() {
			viewOn.SetActive(_state);
			viewOff.SetActive(!_state);
		}

		public bool On {
			get {
				return _state;
			}
		}

		/// <summary>
		/// The views are touched only when the state actually changes.
		/// </summary>
		public void SetState(bool on) {
			if(_state != on) {
				_state = on;
				viewOn.SetActive(on);
				viewOff.SetActive(!on);
			}
		}

		public void Toggle() {
			SetState(!_state);
		}
	}
}
