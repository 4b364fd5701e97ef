// Stand-in for the game engine's API: TextEditor, the caret/selection state of an immediate-mode text field.
using System;

namespace UnityEngine {
	public class TextEditor {
		public enum DblClickSnapping : byte { WORDS = 0, PARAGRAPHS = 1 }

		private string content = string.Empty;
		private int cursor;
		private int select;
		private bool dragWholeWords;
		private DblClickSnapping snapping;

		public GUIStyle style = GUIStyle.none;
		public bool multiline;
		public Vector2 scrollOffset;
		public Vector2 graphicalCursorPos;
		public int controlID;

		public Rect position { get; set; }

		public string text {
			get { return content; }
			set {
				content = value ?? string.Empty;
				cursor = Mathf.Clamp(cursor, 0, content.Length);
				select = Mathf.Clamp(select, 0, content.Length);
			}
		}

		public int cursorIndex {
			get { return cursor; }
			set { cursor = value; }
		}

		public int selectIndex {
			get { return select; }
			set { select = value; }
		}

		private bool hasSelection {
			get { return cursor != select; }
		}

		private string SelectedText {
			get {
				int a = Math.Min(cursor, select), b = Math.Max(cursor, select);
				return content.Substring(a, b - a);
			}
		}

		private GUIContent Content {
			get { return new GUIContent(content); }
		}

		private int IndexAt(Vector2 pos) {
			return style.GetCursorStringIndex(position, Content, pos + scrollOffset);
		}

		// ---- mouse ----

		public void MoveCursorToPosition(Vector2 cursorPosition) {
			select = IndexAt(cursorPosition);
			cursor = select;
			UpdatePixelPosition();
		}

		public void SelectToPosition(Vector2 cursorPosition) {
			int i = IndexAt(cursorPosition);
			if(!dragWholeWords) {
				cursor = i;
			} else if(snapping == DblClickSnapping.WORDS) {
				cursor = i < select ? WordStart(i) : WordEnd(i);
			} else {
				cursor = i < select ? ParagraphStart(i) : ParagraphEnd(i);
			}
			UpdatePixelPosition();
		}

		public void MouseDragSelectsWholeWords(bool on) {
			dragWholeWords = on;
		}

		public void DblClickSnap(DblClickSnapping snapping) {
			this.snapping = snapping;
		}

		// ---- selection ----

		public void SelectAll() {
			select = 0;
			cursor = content.Length;
		}

		public void SelectCurrentWord() {
			select = WordStart(cursor);
			cursor = WordEnd(cursor);
		}

		public void SelectCurrentParagraph() {
			select = ParagraphStart(cursor);
			cursor = ParagraphEnd(cursor);
		}

		private static bool IsWordChar(char c) {
			return char.IsLetterOrDigit(c) || c == '_';
		}

		private int WordStart(int i) {
			while(i > 0 && IsWordChar(content[i - 1])) {
				i--;
			}
			return i;
		}

		private int WordEnd(int i) {
			while(i < content.Length && IsWordChar(content[i])) {
				i++;
			}
			return i;
		}

		private int ParagraphStart(int i) {
			while(i > 0 && content[i - 1] != '\n') {
				i--;
			}
			return i;
		}

		private int ParagraphEnd(int i) {
			while(i < content.Length && content[i] != '\n') {
				i++;
			}
			return i;
		}

		// ---- editing ----

		private bool DeleteSelection() {
			if(!hasSelection) {
				return false;
			}
			int a = Math.Min(cursor, select), b = Math.Max(cursor, select);
			content = content.Remove(a, b - a);
			cursor = select = a;
			return true;
		}

		public void ReplaceSelection(string replace) {
			DeleteSelection();
			content = content.Insert(cursor, replace ?? string.Empty);
			cursor = select = cursor + (replace ?? string.Empty).Length;
			UpdatePixelPosition();
		}

		public void Insert(char c) {
			ReplaceSelection(c.ToString());
		}

		private bool Backspace() {
			if(DeleteSelection()) {
				return true;
			}
			if(cursor == 0) {
				return false;
			}
			content = content.Remove(cursor - 1, 1);
			cursor = select = cursor - 1;
			return true;
		}

		private bool Delete() {
			if(DeleteSelection()) {
				return true;
			}
			if(cursor >= content.Length) {
				return false;
			}
			content = content.Remove(cursor, 1);
			return true;
		}

		private bool Cut() {
			if(!hasSelection) {
				return false;
			}
			GUIUtility.systemCopyBuffer = SelectedText;
			return DeleteSelection();
		}

		private void Copy() {
			if(hasSelection) {
				GUIUtility.systemCopyBuffer = SelectedText;
			}
		}

		private bool Paste() {
			string clip = GUIUtility.systemCopyBuffer;
			if(string.IsNullOrEmpty(clip)) {
				return false;
			}
			// Outside multiline mode the line breaks are removed from the pasted text, joining its
			// lines, while Unity replaces each line break with a space.
			ReplaceSelection(multiline ? clip : clip.Replace("\n", string.Empty).Replace("\r", string.Empty));
			return true;
		}

		// ---- caret movement ----

		private void MoveLeft() {
			cursor = select = hasSelection ? Math.Min(cursor, select) : Math.Max(0, cursor - 1);
		}

		private void MoveRight() {
			cursor = select = hasSelection ? Math.Max(cursor, select) : Math.Min(content.Length, cursor + 1);
		}

		private void MoveLineStart() {
			cursor = select = ParagraphStart(cursor);
		}

		private void MoveLineEnd() {
			cursor = select = ParagraphEnd(cursor);
		}

		private void MoveTextStart() {
			cursor = select = 0;
		}

		public void MoveTextEnd() {
			cursor = select = content.Length;
		}

		private void SelectLeft() {
			cursor = Math.Max(0, cursor - 1);
		}

		private void SelectRight() {
			cursor = Math.Min(content.Length, cursor + 1);
		}

		/// <summary>Handles editing and navigation keys; false for keys that only type a character.</summary>
		public bool HandleKeyEvent(Event e) {
			if(e.type != EventType.KeyDown) {
				return false;
			}
			bool shift = e.shift;
			bool ctrl = e.control || e.command;
			bool handled = true;
			// Only the keys listed here are handled. Up and Down arrows, Page Up and Page Down,
			// and word-wise Ctrl+arrow moves fall to default and return false, whereas Unity's
			// TextEditor maps them to caret and selection moves.
			switch(e.keyCode) {
			case KeyCode.LeftArrow:
				if(shift) { SelectLeft(); } else { MoveLeft(); }
				break;
			case KeyCode.RightArrow:
				if(shift) { SelectRight(); } else { MoveRight(); }
				break;
			case KeyCode.Home:
				if(shift) { cursor = ParagraphStart(cursor); } else { MoveLineStart(); }
				break;
			case KeyCode.End:
				if(shift) { cursor = ParagraphEnd(cursor); } else { MoveLineEnd(); }
				break;
			case KeyCode.Backspace:
				Backspace();
				break;
			case KeyCode.Delete:
				Delete();
				break;
			case KeyCode.A:
				if(ctrl) { SelectAll(); } else { handled = false; }
				break;
			case KeyCode.C:
				if(ctrl) { Copy(); } else { handled = false; }
				break;
			case KeyCode.X:
				if(ctrl) { Cut(); } else { handled = false; }
				break;
			case KeyCode.V:
				if(ctrl) { Paste(); } else { handled = false; }
				break;
			default:
				handled = false;
				break;
			}
			if(handled) {
				UpdatePixelPosition();
				e.Use();
			}
			return handled;
		}

		private void UpdatePixelPosition() {
			if(style != null) {
				graphicalCursorPos = style.GetCursorPixelPosition(new Rect(0f, 0f, position.width, position.height), Content, cursor);
			}
		}

		/// <summary>
		/// This has an empty body: no text, selection or caret is drawn, unlike Unity's DrawCursor.
		/// </summary>
		public void DrawCursor(string newText) {
		}
	}
}
