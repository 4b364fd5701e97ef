// Stand-in for the game engine's UI library: InputField (a single-line text with caret and selection; typed keys arrive
// through OnUpdateSelected while it is focused).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
	public class InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler {
		[Serializable]
		public class SubmitEvent : UnityEvent<string> {
		}

		[Serializable]
		public class OnChangeEvent : UnityEvent<string> {
		}

		protected enum EditState { Continue = 0, Finish = 1 }

		[SerializeField]
		protected string m_Text = string.Empty;
		[SerializeField]
		protected Text m_TextComponent;
		[SerializeField]
		private int m_CharacterLimit;
		[SerializeField]
		private SubmitEvent m_OnEndEdit = new SubmitEvent();
		[SerializeField]
		private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
		[NonSerialized]
		private bool focused;
		[NonSerialized]
		protected int m_CaretPosition;
		[NonSerialized]
		protected int m_CaretSelectPosition;

		public Text textComponent {
			get { return m_TextComponent; }
			set { m_TextComponent = value; }
		}

		public SubmitEvent onEndEdit {
			get { return m_OnEndEdit; }
			set { m_OnEndEdit = value; }
		}

		public OnChangeEvent onValueChanged {
			get { return m_OnValueChanged; }
			set { m_OnValueChanged = value; }
		}

		public bool isFocused {
			get { return focused; }
		}

		/// <summary>Setting the text (line breaks dropped, cut to the character limit) updates the label and fires onValueChanged when it changed.</summary>
		public string text {
			get { return m_Text; }
			set { SetText(value); }
		}

		private void SetText(string value) {
			value = (value ?? string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty);
			if(m_CharacterLimit > 0 && value.Length > m_CharacterLimit) {
				value = value.Substring(0, m_CharacterLimit);
			}
			if(m_Text == value) {
				return;
			}
			m_Text = value;
			m_CaretPosition = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
			m_CaretSelectPosition = Mathf.Clamp(m_CaretSelectPosition, 0, m_Text.Length);
			m_OnValueChanged.Invoke(m_Text);
			UpdateLabel();
		}

		protected override void OnEnable() {
			UpdateLabel();
		}

		protected override void OnDisable() {
			DeactivateInputField();
			base.OnDisable();
		}

		/// <summary>Focuses the field (it becomes the event system's selection); the whole text is selected.</summary>
		public void ActivateInputField() {
			if(!IsActive() || !IsInteractable()) {
				return;
			}
			if(EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject && !EventSystem.current.alreadySelecting) {
				EventSystem.current.SetSelectedGameObject(gameObject);
			}
			// Focus comes at once here. Unity's ActivateInputField only requests it, and the field
			// gains focus on its next update.
			if(!focused) {
				focused = true;
				SelectAll();
			}
		}

		/// <summary>Ends editing: onEndEdit gets the text.</summary>
		public void DeactivateInputField() {
			if(!focused) {
				return;
			}
			focused = false;
			m_CaretPosition = m_CaretSelectPosition = 0;
			m_OnEndEdit.Invoke(m_Text);
			UpdateLabel();
		}

		public override void OnSelect(BaseEventData eventData) {
			base.OnSelect(eventData);
			ActivateInputField();
		}

		public override void OnDeselect(BaseEventData eventData) {
			DeactivateInputField();
			base.OnDeselect(eventData);
		}

		public virtual void OnPointerClick(PointerEventData eventData) {
			ActivateInputField();
		}

		/// <summary>Handles this frame's key events (read with Event.PopEvent) while focused.</summary>
		public virtual void OnUpdateSelected(BaseEventData eventData) {
			if(!focused) {
				return;
			}
			bool consumed = false;
			Event e = new Event();
			while(Event.PopEvent(e)) {
				if(e.rawType == EventType.KeyDown) {
					consumed = true;
					if(KeyPressed(e) == EditState.Finish) {
						DeactivateInputField();
						break;
					}
				}
			}
			if(consumed) {
				UpdateLabel();
			}
			eventData.Use();
		}

		/// <summary>Editing keys (Backspace, Delete, arrows, Home, End, Ctrl+A/C/X/V), Return and Escape finish; other characters are typed.</summary>
		protected EditState KeyPressed(Event evt) {
			bool ctrl = evt.control || evt.command;
			switch(evt.keyCode) {
			case KeyCode.Backspace:
				if(HasSelection) {
					Delete();
				} else if(m_CaretSelectPosition > 0) {
					int p = m_CaretSelectPosition - 1;
					m_CaretPosition = m_CaretSelectPosition = p;
					SetText(m_Text.Remove(p, 1));
				}
				return EditState.Continue;
			case KeyCode.Delete:
				if(HasSelection) {
					Delete();
				} else if(m_CaretSelectPosition < m_Text.Length) {
					SetText(m_Text.Remove(m_CaretSelectPosition, 1));
				}
				return EditState.Continue;
			case KeyCode.Home:
				MoveCaret(0, evt.shift);
				return EditState.Continue;
			case KeyCode.End:
				MoveCaret(m_Text.Length, evt.shift);
				return EditState.Continue;
			// Ctrl with an arrow still moves one character here. Unity's field moves by a whole
			// word when Ctrl is held.
			case KeyCode.LeftArrow:
				MoveCaret(Math.Max(0, m_CaretSelectPosition - 1), evt.shift);
				return EditState.Continue;
			case KeyCode.RightArrow:
				MoveCaret(Math.Min(m_Text.Length, m_CaretSelectPosition + 1), evt.shift);
				return EditState.Continue;
			case KeyCode.A:
				if(ctrl) {
					SelectAll();
					return EditState.Continue;
				}
				break;
			case KeyCode.C:
				if(ctrl) {
					GUIUtility.systemCopyBuffer = SelectedText;
					return EditState.Continue;
				}
				break;
			case KeyCode.X:
				if(ctrl) {
					GUIUtility.systemCopyBuffer = SelectedText;
					Delete();
					return EditState.Continue;
				}
				break;
			case KeyCode.V:
				if(ctrl) {
					foreach(char c in GUIUtility.systemCopyBuffer ?? string.Empty) {
						Append(c);
					}
					return EditState.Continue;
				}
				break;
			case KeyCode.Return:
			case KeyCode.KeypadEnter:
			// Escape ends editing just like Return and keeps the typed text. Unity's field puts
			// back the text it had when editing began.
			case KeyCode.Escape:
				return EditState.Finish;
			}
			char ch = evt.character;
			if(ch >= ' ' && ch != '\u007f') {
				Append(ch);
			}
			return EditState.Continue;
		}

		private bool HasSelection {
			get { return m_CaretPosition != m_CaretSelectPosition; }
		}

		private string SelectedText {
			get {
				int a = Math.Min(m_CaretPosition, m_CaretSelectPosition), b = Math.Max(m_CaretPosition, m_CaretSelectPosition);
				return m_Text.Substring(a, b - a);
			}
		}

		private void MoveCaret(int position, bool extendSelection) {
			m_CaretSelectPosition = position;
			if(!extendSelection) {
				m_CaretPosition = position;
			}
		}

		private void Delete() {
			int a = Math.Min(m_CaretPosition, m_CaretSelectPosition), b = Math.Max(m_CaretPosition, m_CaretSelectPosition);
			m_CaretPosition = m_CaretSelectPosition = a;
			SetText(m_Text.Remove(a, b - a));
		}

		/// <summary>Types a character at the caret, replacing the selection, within the character limit.</summary>
		private void Append(char input) {
			if(input < ' ') {
				return;
			}
			int a = Math.Min(m_CaretPosition, m_CaretSelectPosition), b = Math.Max(m_CaretPosition, m_CaretSelectPosition);
			string remaining = m_Text.Remove(a, b - a);
			if(m_CharacterLimit > 0 && remaining.Length >= m_CharacterLimit) {
				return;
			}
			m_CaretPosition = m_CaretSelectPosition = a + 1;
			SetText(remaining.Insert(a, input.ToString()));
		}

		protected void SelectAll() {
			m_CaretPosition = 0;
			m_CaretSelectPosition = m_Text.Length;
		}

		/// <summary>Shows the text in the text component.</summary>
		protected void UpdateLabel() {
			if(m_TextComponent != null) {
				m_TextComponent.text = m_Text;
			}
		}
	}
}
