/*
 * Wires a button to empty an input field, and enables the button only while the field holds text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui {
	public class ClearTextButton : MonoBehaviour {
		[SerializeField]
		private Button btn;
		[SerializeField]
		private InputField input;

		public ClearTextButton() {
		}

		void Awake() {
			btn.onClick.AddListener(ClearText);
			input.onValueChanged.AddListener(OnTextChange);
		}

		/// <summary>
		/// Only runs on value changes, so the button keeps its inspector state until the first
		/// edit.
		/// </summary>
		private void OnTextChange(string s) {
			btn.interactable = !string.IsNullOrEmpty(s);
		}

		private void ClearText() {
			input.text = string.Empty;
		}
	}
}
