// Stand-in for the game engine's API: GUIStyle and GUIStyleState (look settings plus text measuring with deterministic metrics).
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

	public enum TextClipping { Overflow = 0, Clip = 1 }

	public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

	[Serializable]
	public class GUIStyleState {
		public Texture2D background { get; set; }
		public Color textColor { get; set; } = Color.black;

		internal GUIStyleState Copy() {
			return new GUIStyleState { background = background, textColor = textColor };
		}
	}

	[Serializable]
	public class GUIStyle {
		public GUIStyle() {
		}

		public GUIStyle(GUIStyle other) {
			if(other == null) {
				return;
			}
			name = other.name;
			normal = other.normal.Copy();
			hover = other.hover.Copy();
			active = other.active.Copy();
			border = Copy(other.border);
			margin = Copy(other.margin);
			padding = Copy(other.padding);
			font = other.font;
			fontSize = other.fontSize;
			fontStyle = other.fontStyle;
			alignment = other.alignment;
			wordWrap = other.wordWrap;
			clipping = other.clipping;
			fixedWidth = other.fixedWidth;
			fixedHeight = other.fixedHeight;
		}

		private static RectOffset Copy(RectOffset r) {
			return new RectOffset(r.left, r.right, r.top, r.bottom);
		}

		public static GUIStyle none {
			// A new instance is built on every get, unlike Unity, which hands back one shared
			// style, so changes made to one result don't show up in the next.
			get { return new GUIStyle { name = "none" }; }
		}

		public string name { get; set; } = string.Empty;
		public GUIStyleState normal { get; set; } = new GUIStyleState();
		public GUIStyleState hover { get; set; } = new GUIStyleState();
		public GUIStyleState active { get; set; } = new GUIStyleState();
		public RectOffset border { get; set; } = new RectOffset();
		public RectOffset margin { get; set; } = new RectOffset();
		public RectOffset padding { get; set; } = new RectOffset();
		public Font font { get; set; }
		public int fontSize { get; set; }
		public FontStyle fontStyle { get; set; }
		public TextAnchor alignment { get; set; }
		public bool wordWrap { get; set; }
		public TextClipping clipping { get; set; }
		public float fixedWidth { get; set; }
		public float fixedHeight { get; set; }

		private float LineHeight {
			get { return TextMetrics.LineHeight(Size); }
		}

		private int Size {
			// Only fontSize counts: the font passed on is ignored, so every size, height and caret
			// position below comes from fixed per-character widths and not from the font's glyphs
			// as in Unity.
			get { return TextMetrics.Size(fontSize, font); }
		}

		private string TextOf(GUIContent content) {
			if(content == null) {
				return string.Empty;
			}
			return content.text ?? string.Empty;
		}

		private Vector2 ImageSize(GUIContent content) {
			if(content == null || content.image == null) {
				return Vector2.zero;
			}
			return new Vector2(content.image.width, content.image.height);
		}

		/// <summary>The size of the content without wrapping, padding included; fixed sizes win.</summary>
		public Vector2 CalcSize(GUIContent content) {
			string text = TextOf(content);
			List<TextMetrics.Line> lines = TextMetrics.Layout(text, Size, false, 0f);
			float w = 0f;
			foreach(TextMetrics.Line l in lines) {
				w = Mathf.Max(w, l.width);
			}
			float h = text.Length == 0 && ImageSize(content) != Vector2.zero ? 0f : lines.Count * LineHeight;
			Vector2 img = ImageSize(content);
			w += img.x;
			h = Mathf.Max(h, img.y);
			w = Mathf.Ceil(w) + padding.horizontal;
			h += padding.vertical;
			return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
		}

		/// <summary>The height of the content laid out in the given width (wrapped when wordWrap is on).</summary>
		public float CalcHeight(GUIContent content, float width) {
			if(fixedHeight > 0f) {
				return fixedHeight;
			}
			string text = TextOf(content);
			Vector2 img = ImageSize(content);
			float textWidth = width - padding.horizontal - img.x;
			int lines = TextMetrics.Layout(text, Size, wordWrap, textWidth).Count;
			float h = lines * LineHeight;
			h = Mathf.Max(h, img.y);
			return h + padding.vertical;
		}

		/// <summary>The narrowest width (the widest word when wrapping) and the natural width.</summary>
		public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) {
			maxWidth = CalcSize(content).x;
			if(!wordWrap) {
				minWidth = maxWidth;
				return;
			}
			float widest = 0f;
			foreach(string word in TextOf(content).Split(' ', '\n')) {
				widest = Mathf.Max(widest, TextMetrics.Width(word, 0, word.Length, Size));
			}
			minWidth = Mathf.Ceil(widest) + padding.horizontal + ImageSize(content).x;
			if(fixedWidth > 0f) {
				minWidth = maxWidth = fixedWidth;
			}
		}

		// ---- cursor positions in laid out text ----

		private List<TextMetrics.Line> LayoutIn(Rect position, string text) {
			return TextMetrics.Layout(text, Size, wordWrap, position.width - padding.horizontal);
		}

		/// <summary>Top-left of the text block inside the rectangle, following the alignment.</summary>
		private Vector2 TextOrigin(Rect position, List<TextMetrics.Line> lines) {
			float blockH = lines.Count * LineHeight;
			float innerW = position.width - padding.horizontal;
			float innerH = position.height - padding.vertical;
			float y = position.y + padding.top;
			int row = (int)alignment / 3;
			if(row == 1) {
				y += (innerH - blockH) / 2f;
			} else if(row == 2) {
				y += innerH - blockH;
			}
			return new Vector2(position.x + padding.left, y);
		}

		private float LineX(Rect position, TextMetrics.Line line) {
			float innerW = position.width - padding.horizontal;
			int col = (int)alignment % 3;
			return col == 1 ? (innerW - line.width) / 2f : col == 2 ? innerW - line.width : 0f;
		}

		/// <summary>The pixel position (top-left of the caret) of a character index.</summary>
		public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex) {
			string text = TextOf(content);
			List<TextMetrics.Line> lines = LayoutIn(position, text);
			Vector2 origin = TextOrigin(position, lines);
			cursorStringIndex = Mathf.Clamp(cursorStringIndex, 0, text.Length);
			for(int i = 0; i < lines.Count; i++) {
				TextMetrics.Line l = lines[i];
				bool last = i == lines.Count - 1 || lines[i + 1].start > cursorStringIndex;
				if(last && cursorStringIndex >= l.start) {
					int n = Mathf.Min(cursorStringIndex - l.start, l.length);
					return new Vector2(origin.x + LineX(position, l) + TextMetrics.Width(text, l.start, n, Size), origin.y + i * LineHeight);
				}
			}
			return origin;
		}

		/// <summary>The character index nearest to a pixel position.</summary>
		public int GetCursorStringIndex(Rect position, GUIContent content, Vector2 cursorPixelPosition) {
			string text = TextOf(content);
			List<TextMetrics.Line> lines = LayoutIn(position, text);
			Vector2 origin = TextOrigin(position, lines);
			int row = Mathf.Clamp(Mathf.FloorToInt((cursorPixelPosition.y - origin.y) / LineHeight), 0, lines.Count - 1);
			TextMetrics.Line l = lines[row];
			float x = cursorPixelPosition.x - origin.x - LineX(position, l);
			float acc = 0f;
			for(int i = 0; i < l.length; i++) {
				float cw = TextMetrics.CharWidth(text[l.start + i], Size);
				if(x < acc + cw / 2f) {
					return l.start + i;
				}
				acc += cw;
			}
			return l.start + l.length;
		}

		// ---- drawing (no renderer: accepted and dropped) ----

		public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) {
		}

		/// <summary>
		/// This Draw overload, the others around it and DrawCursor have empty bodies, so nothing is
		/// painted; Unity's versions render the style's background, text and caret.
		/// </summary>
		public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) {
		}

		public void Draw(Rect position, Texture image, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) {
		}

		public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) {
		}

		public void Draw(Rect position, GUIContent content, int controlID) {
		}

		public void Draw(Rect position, GUIContent content, int controlID, bool on) {
		}

		public void DrawCursor(Rect position, GUIContent content, int controlID, int character) {
		}

		public static implicit operator GUIStyle(string str) {
			// A name the skin doesn't have gives a fresh style of that name with no message,
			// whereas Unity logs a warning and returns the skin's error style.
			GUIStyle s = GUI.skin.FindStyle(str);
			return s ?? new GUIStyle { name = str };
		}

		public override string ToString() {
			return "GUIStyle '" + name + "'";
		}
	}
}
