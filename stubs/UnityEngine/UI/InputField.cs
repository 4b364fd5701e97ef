// Stand-in for the game engine's UI library: InputField (text, caret and selection; typed keys arrive through OnUpdateSelected).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
	public class InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ISubmitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler {
		public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }

		public enum InputType { Standard = 0, AutoCorrect = 1, Password = 2 }

		public enum CharacterValidation { None = 0, Integer = 1, Decimal = 2, Alphanumeric = 3, Name = 4, EmailAddress = 5 }

		public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }

		public delegate char OnValidateInput(string text, int charIndex, char addedChar);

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
		protected Graphic m_Placeholder;
		[SerializeField]
		private int m_CharacterLimit;
		[SerializeField]
		private bool m_ReadOnly;
		[SerializeField]
		private SubmitEvent m_OnEndEdit = new SubmitEvent();
		[SerializeField]
		private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

		[NonSerialized]
		private bool focused;
		[NonSerialized]
		private bool allowInput;
		protected int m_CaretPosition;
		protected int m_CaretSelectPosition;
		protected bool m_WasCanceled;

		public Text textComponent {
			get { return m_TextComponent; }
			set { m_TextComponent = value; }
		}

		public Graphic placeholder {
			get { return m_Placeholder; }
			set { m_Placeholder = value; }
		}

		public int characterLimit {
			get { return m_CharacterLimit; }
			set { m_CharacterLimit = Math.Max(0, value); }
		}

		public bool readOnly {
			get { return m_ReadOnly; }
			set { m_ReadOnly = value; }
		}

		public ContentType contentType { get; set; }
		public LineType lineType { get; set; }
		public InputType inputType { get; set; }
		public CharacterValidation characterValidation { get; set; }
		public TouchScreenKeyboardType keyboardType { get; set; }
		public char asteriskChar { get; set; } = '*';
		public bool shouldHideMobileInput { get; set; }
		public Color selectionColor { get; set; } = new Color(0.65f, 0.8f, 1f, 0.75f);
		public Color caretColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
		public int caretWidth { get; set; } = 1;
		public float caretBlinkRate { get; set; } = 0.85f;
		public OnValidateInput onValidateInput { get; set; }

		public SubmitEvent onEndEdit {
			get { return m_OnEndEdit; }
			set { m_OnEndEdit = value; }
		}

		public OnChangeEvent onValueChanged {
			get { return m_OnValueChanged; }
			set { m_OnValueChanged = value; }
		}

		public bool multiLine {
			get { return lineType != LineType.SingleLine; }
		}

		public bool isFocused {
			get { return focused; }
		}

		public bool wasCanceled {
			get { return m_WasCanceled; }
		}

		/// <summary>Setting the text clamps it to the character limit, updates the label and fires onValueChanged when it changed.</summary>
		public string text {
			get { return m_Text; }
			set { SetText(value, true); }
		}

		private void SetText(string value, bool sendCallback) {
			value = value ?? string.Empty;
			if(!multiLine) {
				value = value.Replace("\n", string.Empty).Replace("\r", string.Empty);
			}
			if(m_CharacterLimit > 0 && value.Length > m_CharacterLimit) {
				value = value.Substring(0, m_CharacterLimit);
			}
			if(m_Text == value) {
				return;
			}
			m_Text = value;
			m_CaretPosition = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
			m_CaretSelectPosition = Mathf.Clamp(m_CaretSelectPosition, 0, m_Text.Length);
			if(sendCallback) {
				m_OnValueChanged.Invoke(m_Text);
			}
			UpdateLabel();
		}

		public int caretPosition {
			get { return m_CaretSelectPosition; }
			set {
				selectionAnchorPosition = value;
				selectionFocusPosition = value;
			}
		}

		public int selectionAnchorPosition {
			get { return m_CaretPosition; }
			set { m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); }
		}

		public int selectionFocusPosition {
			get { return m_CaretSelectPosition; }
			set { m_CaretSelectPosition = Mathf.Clamp(value, 0, m_Text.Length); }
		}

		protected override void OnEnable() {
			base.OnEnable();
			UpdateLabel();
		}

		protected override void OnDisable() {
			DeactivateInputField();
			base.OnDisable();
		}

		/// <summary>Focuses the field (selecting it in the event system); the whole text is selected.</summary>
		public void ActivateInputField() {
			if(!IsActive() || !IsInteractable()) {
				return;
			}
			if(EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject && !EventSystem.current.alreadySelecting) {
				EventSystem.current.SetSelectedGameObject(gameObject);
			}
			if(!focused) {
				focused = true;
				allowInput = true;
				m_WasCanceled = false;
				SelectAll();
			}
		}

		/// <summary>Ends editing: onEndEdit gets the text.</summary>
		public void DeactivateInputField() {
			if(!allowInput) {
				return;
			}
			allowInput = false;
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

		public virtual void OnSubmit(BaseEventData eventData) {
			if(IsActive() && IsInteractable() && !focused) {
				ActivateInputField();
			}
		}

		public virtual void OnBeginDrag(PointerEventData eventData) {
		}

		public virtual void OnDrag(PointerEventData eventData) {
		}

		public virtual void OnEndDrag(PointerEventData eventData) {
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

		protected EditState KeyPressed(Event evt) {
			bool ctrl = evt.control || evt.command;
			switch(evt.keyCode) {
			case KeyCode.Backspace:
				if(!m_ReadOnly) {
					if(hasSelection) {
						Delete();
					} else if(m_CaretSelectPosition > 0) {
						int p = m_CaretSelectPosition - 1;
						m_CaretPosition = m_CaretSelectPosition = p;
						SetText(m_Text.Remove(p, 1), true);
					}
				}
				return EditState.Continue;
			case KeyCode.Delete:
				if(!m_ReadOnly) {
					if(hasSelection) {
						Delete();
					} else if(m_CaretSelectPosition < m_Text.Length) {
						SetText(m_Text.Remove(m_CaretSelectPosition, 1), true);
					}
				}
				return EditState.Continue;
			case KeyCode.Home:
				MoveTextStart(evt.shift);
				return EditState.Continue;
			case KeyCode.End:
				MoveTextEnd(evt.shift);
				return EditState.Continue;
			case KeyCode.LeftArrow:
				m_CaretSelectPosition = Math.Max(0, m_CaretSelectPosition - 1);
				if(!evt.shift) {
					m_CaretPosition = m_CaretSelectPosition;
				}
				return EditState.Continue;
			case KeyCode.RightArrow:
				m_CaretSelectPosition = Math.Min(m_Text.Length, m_CaretSelectPosition + 1);
				if(!evt.shift) {
					m_CaretPosition = m_CaretSelectPosition;
				}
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
					if(!m_ReadOnly) {
						Delete();
					}
					return EditState.Continue;
				}
				break;
			case KeyCode.V:
				if(ctrl) {
					if(!m_ReadOnly) {
						Append(GUIUtility.systemCopyBuffer);
					}
					return EditState.Continue;
				}
				break;
			case KeyCode.Return:
			case KeyCode.KeypadEnter:
				if(lineType != LineType.MultiLineNewline) {
					return EditState.Finish;
				}
				break;
			case KeyCode.Escape:
				m_WasCanceled = true;
				return EditState.Finish;
			}
			char c = evt.character;
			if(!multiLine && (c == '\t' || c == '\r' || c == '\n')) {
				return EditState.Continue;
			}
			if(c == '\r' || c == 3) {
				c = '\n';
			}
			if(c != '\0' && !m_ReadOnly) {
				Append(c);
			}
			return EditState.Continue;
		}

		private bool hasSelection {
			get { return m_CaretPosition != m_CaretSelectPosition; }
		}

		private string SelectedText {
			get {
				int a = Math.Min(m_CaretPosition, m_CaretSelectPosition), b = Math.Max(m_CaretPosition, m_CaretSelectPosition);
				return m_Text.Substring(a, b - a);
			}
		}

		private void Delete() {
			int a = Math.Min(m_CaretPosition, m_CaretSelectPosition), b = Math.Max(m_CaretPosition, m_CaretSelectPosition);
			m_CaretPosition = m_CaretSelectPosition = a;
			SetText(m_Text.Remove(a, b - a), true);
		}

		protected virtual void Append(string input) {
			foreach(char c in input ?? string.Empty) {
				if(c >= ' ' || c == '\t' || c == '\n') {
					Append(c);
				}
			}
		}

		/// <summary>Inserts a typed character at the caret (replacing the selection) after validation and the character limit.</summary>
		protected virtual void Append(char input) {
			if(m_ReadOnly) {
				return;
			}
			int a = Math.Min(m_CaretPosition, m_CaretSelectPosition), b = Math.Max(m_CaretPosition, m_CaretSelectPosition);
			string remaining = m_Text.Remove(a, b - a);
			if(onValidateInput != null) {
				input = onValidateInput(remaining, a, input);
			} else if(!Validate(remaining, a, input)) {
				return;
			}
			if(input == '\0') {
				return;
			}
			if(m_CharacterLimit > 0 && remaining.Length >= m_CharacterLimit) {
				return;
			}
			m_CaretPosition = m_CaretSelectPosition = a + 1;
			SetText(remaining.Insert(a, input.ToString()), true);
		}

		private bool Validate(string current, int pos, char ch) {
			switch(contentType) {
			case ContentType.IntegerNumber:
			case ContentType.Pin:
				return char.IsDigit(ch) || ch == '-' && pos == 0 && contentType == ContentType.IntegerNumber;
			case ContentType.DecimalNumber:
				return char.IsDigit(ch) || ch == '-' && pos == 0 || ch == '.' && current.IndexOf('.') < 0;
			case ContentType.Alphanumeric:
				return char.IsLetterOrDigit(ch);
			default:
				return true;
			}
		}

		protected void SelectAll() {
			m_CaretPosition = 0;
			m_CaretSelectPosition = m_Text.Length;
		}

		public void MoveTextEnd(bool shift) {
			m_CaretSelectPosition = m_Text.Length;
			if(!shift) {
				m_CaretPosition = m_CaretSelectPosition;
			}
		}

		public void MoveTextStart(bool shift) {
			m_CaretSelectPosition = 0;
			if(!shift) {
				m_CaretPosition = 0;
			}
		}

		/// <summary>Shows the text (masked for passwords) in the text component, and the placeholder when empty.</summary>
		protected void UpdateLabel() {
			if(m_TextComponent != null) {
				string shown = contentType == ContentType.Password || inputType == InputType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
				m_TextComponent.text = shown;
			}
			if(m_Placeholder != null) {
				m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
			}
		}

		public void ForceLabelUpdate() {
			UpdateLabel();
		}
	}
}
