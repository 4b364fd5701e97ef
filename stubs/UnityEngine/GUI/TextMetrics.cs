// Stand-in for the game engine's text measuring: deterministic metrics (no font rasteriser), shared by GUIStyle, TextEditor and TextGenerator.
using System.Collections.Generic;

namespace UnityEngine {
	/// <summary>
	/// Every glyph advances 0.55 of the font size (wide East Asian glyphs the full size, tab four spaces); a line is
	/// 1.2 of the font size high. Font size 0 means the default size 13.
	/// </summary>
	internal static class TextMetrics {
		internal const int DefaultFontSize = 13;

		internal struct Line {
			internal int start;
			internal int length;
			internal float width;
		}

		internal static int Size(int fontSize, Font font) {
			return fontSize > 0 ? fontSize : DefaultFontSize;
		}

		internal static float CharWidth(char c, int size) {
			if(c == '\n' || c == '\r') {
				return 0f;
			}
			if(c == '\t') {
				return size * 0.55f * 4f;
			}
			if(c >= 0x1100 && (c <= 0x115F || c >= 0x2E80 && c <= 0xA4CF || c >= 0xAC00 && c <= 0xD7A3 || c >= 0xF900 && c <= 0xFAFF || c >= 0xFF00 && c <= 0xFF60)) {
				return size;
			}
			return size * 0.55f;
		}

		internal static float LineHeight(int size) {
			return Mathf.Ceil(size * 1.2f);
		}

		internal static float Width(string text, int start, int length, int size) {
			float w = 0f;
			for(int i = start; i < start + length; i++) {
				w += CharWidth(text[i], size);
			}
			return w;
		}

		/// <summary>Splits into lines at '\n' and, when wrapping, at the last space that fits (or mid-word when a word is too long).</summary>
		internal static List<Line> Layout(string text, int size, bool wrap, float maxWidth) {
			List<Line> lines = new List<Line>();
			text = text ?? string.Empty;
			int lineStart = 0;
			float width = 0f;
			int lastBreak = -1;
			for(int i = 0; i < text.Length; i++) {
				char c = text[i];
				if(c == '\n') {
					lines.Add(new Line { start = lineStart, length = i - lineStart, width = width });
					lineStart = i + 1;
					width = 0f;
					lastBreak = -1;
					continue;
				}
				float cw = CharWidth(c, size);
				if(wrap && maxWidth > 0f && width + cw > maxWidth && i > lineStart && c != ' ') {
					int breakAt = lastBreak >= lineStart ? lastBreak + 1 : i;
					lines.Add(new Line { start = lineStart, length = breakAt - lineStart, width = Width(text, lineStart, breakAt - lineStart, size) });
					lineStart = breakAt;
					width = Width(text, lineStart, i - lineStart, size);
					lastBreak = -1;
				}
				if(c == ' ') {
					lastBreak = i;
				}
				width += cw;
			}
			lines.Add(new Line { start = lineStart, length = text.Length - lineStart, width = width });
			return lines;
		}
	}
}
