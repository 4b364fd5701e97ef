// Stand-in for the game engine's API: TextGenerator (line and character layout of UI text, with the deterministic text metrics).
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine {
	public struct TextGenerationSettings {
		public Font font;
		public int fontSize;
		public float lineSpacing;
		public float scaleFactor;
		public TextAnchor textAnchor;
		public VerticalWrapMode verticalOverflow;
		public HorizontalWrapMode horizontalOverflow;
		public Vector2 generationExtents;
		public Vector2 pivot;
	}

	public struct UICharInfo {
		public Vector2 cursorPos;
		public float charWidth;
	}

	public struct UILineInfo {
		public int startCharIdx;
		public int height;
	}

	public sealed class TextGenerator {
		private readonly List<UILineInfo> lineList = new List<UILineInfo>();
		private readonly List<UICharInfo> charList = new List<UICharInfo>();

		public TextGenerator() {
		}

		public int characterCountVisible { get; private set; }

		public int lineCount {
			get { return lineList.Count; }
		}

		public IList<UILineInfo> lines {
			get { return lineList.AsReadOnly(); }
		}

		public IList<UICharInfo> characters {
			get { return charList.AsReadOnly(); }
		}

		private void Invalidate() {
			lineList.Clear();
			charList.Clear();
			characterCountVisible = 0;
		}

		private static int SizeOf(TextGenerationSettings s) {
			return TextMetrics.Size(s.fontSize, s.font);
		}

		private static float LineStep(TextGenerationSettings s) {
			return TextMetrics.LineHeight(SizeOf(s)) * (s.lineSpacing == 0f ? 1f : s.lineSpacing);
		}

		/// <summary>Lays the text out in the settings' extents; characters on lines below a truncating bottom edge are not visible.</summary>
		public bool Populate(string str, TextGenerationSettings settings) {
			// Widths come from fixed per-character metrics and the font field is never read, so
			// layout runs even without a font, this always returns true and no mesh vertices are
			// built, unlike Unity's generator.
			Invalidate();
			str = str ?? string.Empty;
			int size = SizeOf(settings);
			float scale = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
			Vector2 extents = settings.generationExtents;
			bool wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap && extents.x > 0f;
			List<TextMetrics.Line> layout = TextMetrics.Layout(str, size, wrap, extents.x);
			float step = LineStep(settings);
			int visibleLines = layout.Count;
			if(settings.verticalOverflow == VerticalWrapMode.Truncate && extents.y > 0f) {
				visibleLines = Math.Min(layout.Count, (int)Math.Floor(extents.y / step + 0.001f));
			}
			float top = (1f - settings.pivot.y) * extents.y;
			float blockH = layout.Count * step;
			int row = (int)settings.textAnchor / 3;
			int col = (int)settings.textAnchor % 3;
			if(row == 1) {
				top -= (extents.y - blockH) / 2f;
			} else if(row == 2) {
				top -= extents.y - blockH;
			}
			float left = -settings.pivot.x * extents.x;
			int charIndex = 0;
			for(int i = 0; i < layout.Count; i++) {
				TextMetrics.Line l = layout[i];
				float y = top - i * step;
				float x = left + (col == 1 ? (extents.x - l.width) / 2f : col == 2 ? extents.x - l.width : 0f);
				lineList.Add(new UILineInfo { startCharIdx = l.start, height = (int)Math.Ceiling(step * scale) });
				for(; charIndex < l.start + l.length; charIndex++) {
					if(charIndex < l.start) {
						charList.Add(new UICharInfo { cursorPos = new Vector2(x, y) * scale, charWidth = 0f });
						continue;
					}
					float w = TextMetrics.CharWidth(str[charIndex], size);
					charList.Add(new UICharInfo { cursorPos = new Vector2(x, y) * scale, charWidth = w * scale });
					x += w;
				}
				if(i < visibleLines) {
					characterCountVisible = i + 1 < layout.Count ? layout[i + 1].start : str.Length;
				}
			}
			while(charList.Count < str.Length) {
				charList.Add(new UICharInfo());
			}
			if(visibleLines == 0) {
				characterCountVisible = 0;
			}
			return true;
		}

		public float GetPreferredWidth(string str, TextGenerationSettings settings) {
			float w = 0f;
			foreach(TextMetrics.Line l in TextMetrics.Layout(str ?? string.Empty, SizeOf(settings), false, 0f)) {
				w = Math.Max(w, l.width);
			}
			return w * (settings.scaleFactor > 0f ? settings.scaleFactor : 1f);
		}

		public float GetPreferredHeight(string str, TextGenerationSettings settings) {
			bool wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0f;
			int lines = TextMetrics.Layout(str ?? string.Empty, SizeOf(settings), wrap, settings.generationExtents.x).Count;
			return lines * LineStep(settings) * (settings.scaleFactor > 0f ? settings.scaleFactor : 1f);
		}
	}
}
