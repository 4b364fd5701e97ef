// Stand-in for the game engine's API: the immediate-mode GUI (GUI, GUILayout, GUIUtility, GUIContent, GUISkin, Font).
// Controls follow the engine's rules for events (a button fires on mouse up over it after a press on it); nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

	public enum FocusType { Native = 0, Keyboard = 1, Passive = 2 }

	[Serializable]
	public class GUIContent {
		public GUIContent() {
		}

		public GUIContent(string text) {
			this.text = text;
		}

		public GUIContent(Texture image) {
			this.image = image;
		}

		public GUIContent(string text, Texture image) {
			this.text = text;
			this.image = image;
		}

		public GUIContent(string text, string tooltip) {
			this.text = text;
			this.tooltip = tooltip;
		}

		public GUIContent(Texture image, string tooltip) {
			this.image = image;
			this.tooltip = tooltip;
		}

		public GUIContent(string text, Texture image, string tooltip) {
			this.text = text;
			this.image = image;
			this.tooltip = tooltip;
		}

		public GUIContent(GUIContent src) {
			text = src.text;
			image = src.image;
			tooltip = src.tooltip;
		}

		public static GUIContent none {
			// A new empty content is made on each read, while Unity keeps one shared instance.
			get { return new GUIContent(string.Empty); }
		}

		public string text { get; set; } = string.Empty;
		public Texture image { get; set; }
		public string tooltip { get; set; } = string.Empty;

		internal static GUIContent Temp(string t) {
			return new GUIContent(t);
		}
	}

	public class Font : Object {
		public Font() {
		}

		public Font(string name) {
			this.name = name;
		}

		/// <summary>The stand-in's fonts draw every printable character.</summary>
		public bool HasCharacter(char c) {
			// Answers from the character alone, with no font data looked at, unlike Unity, which
			// checks the characters the font holds.
			return c >= ' ' && !char.IsControl(c);
		}
	}

	[Serializable]
	public sealed class GUISettings {
		public bool doubleClickSelectsWord { get; set; } = true;
		public bool tripleClickSelectsLine { get; set; } = true;
		public Color cursorColor { get; set; } = Color.white;
		public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f, 1f);
	}

	/// <summary>The default look: the styles the GUI and GUILayout controls measure with.</summary>
	public sealed class GUISkin : Object {
		public GUISkin() {
			font = new Font("Arial");
			label = new GUIStyle { name = "label", wordWrap = true };
			button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
			box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4) };
			toggle = new GUIStyle { name = "toggle", padding = new RectOffset(15, 0, 3, 0), margin = new RectOffset(4, 4, 4, 4) };
			horizontalSlider = new GUIStyle { name = "horizontalslider", fixedHeight = 12f, margin = new RectOffset(4, 4, 4, 4) };
			horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb", fixedWidth = 12f, fixedHeight = 12f };
		}

		public Font font { get; set; }
		public GUIStyle label { get; set; }
		public GUIStyle button { get; set; }
		public GUIStyle box { get; set; }
		public GUIStyle toggle { get; set; }
		public GUIStyle horizontalSlider { get; set; }
		public GUIStyle horizontalSliderThumb { get; set; }
		public GUISettings settings { get; } = new GUISettings();

		/// <summary>The skin's style of that name (case ignored), or null.</summary>
		internal GUIStyle FindStyle(string styleName) {
			foreach(GUIStyle s in new[] { label, button, box, toggle, horizontalSlider, horizontalSliderThumb }) {
				if(s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) {
					return s;
				}
			}
			return null;
		}

		/// <summary>The skin's style of that name; a warning and an empty style when there is none.</summary>
		public GUIStyle GetStyle(string styleName) {
			GUIStyle s = FindStyle(styleName);
			if(s == null) {
				Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "'");
				return GUIStyle.none;
			}
			return s;
		}
	}

	public static class GUIUtility {
		private static readonly Dictionary<KeyValuePair<Type, int>, object> stateObjects = new Dictionary<KeyValuePair<Type, int>, object>();
		internal static int nextControlId = 1;
		internal static Vector2 groupOffset;

		public static int hotControl { get; set; }
		public static int keyboardControl { get; set; }
		public static string systemCopyBuffer { get; set; } = string.Empty;

		/// <summary>
		/// In every overload the focus type, hint and position are ignored, unlike Unity: each call
		/// takes the next number, so ids depend only on call order; BeginFrameFor starts a script
		/// at 1 plus its low 16 instance-id bits times 1000, so an instance id of 7 gives 7001,
		/// then 7002 and so on.
		/// </summary>
		public static int GetControlID(FocusType focus) {
			return nextControlId++;
		}

		public static int GetControlID(int hint, FocusType focus) {
			return nextControlId++;
		}

		public static int GetControlID(FocusType focus, Rect position) {
			return nextControlId++;
		}

		public static int GetControlID(int hint, FocusType focus, Rect position) {
			return nextControlId++;
		}

		public static int GetControlID(GUIContent contents, FocusType focus) {
			return nextControlId++;
		}

		/// <summary>The state object of that type for a control id, created on first use.</summary>
		public static object GetStateObject(Type t, int controlID) {
			KeyValuePair<Type, int> key = new KeyValuePair<Type, int>(t, controlID);
			object o;
			if(!stateObjects.TryGetValue(key, out o)) {
				o = Activator.CreateInstance(t);
				stateObjects[key] = o;
			}
			return o;
		}

		public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) {
			return screenPoint - groupOffset;
		}
	}

	public static class GUI {
		private static GUISkin currentSkin;
		private static readonly Stack<Rect> groups = new Stack<Rect>();

		public static GUISkin skin {
			get {
				if(currentSkin == null) {
					currentSkin = new GUISkin { name = "GameSkin" };
				}
				return currentSkin;
			}
			set { currentSkin = value; }
		}

		public static Color color { get; set; } = Color.white;
		public static Color contentColor { get; set; } = Color.white;
		public static bool enabled { get; set; } = true;
		public static bool changed { get; set; }
		public static string tooltip { get; set; } = string.Empty;

		/// <summary>Called by the frame loop before each script's OnGUI: fresh control ids and state.</summary>
		internal static void BeginFrameFor(MonoBehaviour mb) {
			GUIUtility.nextControlId = 1 + (mb.GetInstanceID() & 0xFFFF) * 1000;
			color = Color.white;
			contentColor = Color.white;
			enabled = true;
			changed = false;
			while(groups.Count > 0) {
				EndGroup();
			}
			GUILayout.Reset();
		}

		// ---- drawing (nothing is drawn) ----

		public static void DrawTexture(Rect position, Texture image) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
		public static void Label(Rect position, string text) { }
		public static void Label(Rect position, Texture image) { }
		public static void Label(Rect position, GUIContent content) { }
		public static void Label(Rect position, string text, GUIStyle style) { }
		public static void Label(Rect position, Texture image, GUIStyle style) { }
		public static void Label(Rect position, GUIContent content, GUIStyle style) { }

		public static void Box(Rect position, string text) { }
		public static void Box(Rect position, Texture image) { }
		public static void Box(Rect position, GUIContent content) { }
		public static void Box(Rect position, string text, GUIStyle style) { }
		public static void Box(Rect position, Texture image, GUIStyle style) { }
		public static void Box(Rect position, GUIContent content, GUIStyle style) { }

		// ---- controls ----

		public static bool Button(Rect position, string text) { return Button(position, new GUIContent(text), skin.button); }
		public static bool Button(Rect position, Texture image) { return Button(position, new GUIContent(image), skin.button); }
		public static bool Button(Rect position, GUIContent content) { return Button(position, content, skin.button); }
		public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, new GUIContent(text), style); }
		public static bool Button(Rect position, Texture image, GUIStyle style) { return Button(position, new GUIContent(image), style); }

		public static bool Button(Rect position, GUIContent content, GUIStyle style) {
			int id = GUIUtility.GetControlID(FocusType.Passive, position);
			return Click(id, position);
		}

		/// <summary>Press over the control makes it hot; release over it while hot is a click.</summary>
		internal static bool Click(int id, Rect position) {
			Event e = Event.current;
			if(e == null || !enabled) {
				return false;
			}
			switch(e.GetTypeForControl(id)) {
			case EventType.MouseDown:
				if(position.Contains(e.mousePosition)) {
					GUIUtility.hotControl = id;
					e.Use();
				}
				break;
			case EventType.MouseUp:
				if(GUIUtility.hotControl == id) {
					GUIUtility.hotControl = 0;
					e.Use();
					return position.Contains(e.mousePosition);
				}
				break;
			}
			return false;
		}

		public static bool Toggle(Rect position, bool value, string text) { return Toggle(position, value, new GUIContent(text), skin.toggle); }
		public static bool Toggle(Rect position, bool value, GUIContent content) { return Toggle(position, value, content, skin.toggle); }
		public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return Toggle(position, value, new GUIContent(text), style); }

		public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) {
			int id = GUIUtility.GetControlID(FocusType.Passive, position);
			if(Click(id, position)) {
				changed = true;
				return !value;
			}
			return value;
		}

		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) {
			return HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
		}

		/// <summary>Pressing or dragging sets the value from the mouse's place along the slider.</summary>
		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) {
			int id = GUIUtility.GetControlID(FocusType.Passive, position);
			Event e = Event.current;
			if(e == null || !enabled) {
				return value;
			}
			EventType t = e.GetTypeForControl(id);
			if(t == EventType.MouseDown && position.Contains(e.mousePosition)) {
				GUIUtility.hotControl = id;
			}
			if((t == EventType.MouseDown || t == EventType.MouseDrag) && GUIUtility.hotControl == id) {
				float f = position.width > 0f ? Mathf.Clamp01((e.mousePosition.x - position.x) / position.width) : 0f;
				float nv = leftValue + (rightValue - leftValue) * f;
				e.Use();
				if(nv != value) {
					changed = true;
					return nv;
				}
			} else if(t == EventType.MouseUp && GUIUtility.hotControl == id) {
				GUIUtility.hotControl = 0;
				e.Use();
			}
			return value;
		}

		// ---- groups ----

		public static void BeginGroup(Rect position) { BeginGroup(position, GUIContent.none, GUIStyle.none); }
		public static void BeginGroup(Rect position, string text) { BeginGroup(position, new GUIContent(text), GUIStyle.none); }
		public static void BeginGroup(Rect position, GUIStyle style) { BeginGroup(position, GUIContent.none, style); }

		public static void BeginGroup(Rect position, GUIContent content, GUIStyle style) {
			groups.Push(position);
			GUIUtility.groupOffset += position.position;
			if(Event.current != null) {
				Event.current.mousePosition -= position.position;
			}
		}

		public static void EndGroup() {
			if(groups.Count == 0) {
				Debug.LogError("GUI.EndGroup: no group to end");
				return;
			}
			Rect position = groups.Pop();
			GUIUtility.groupOffset -= position.position;
			if(Event.current != null) {
				Event.current.mousePosition += position.position;
			}
		}
	}

	public sealed class GUILayoutOption {
		internal enum Kind { Width, Height }

		internal readonly Kind kind;
		internal readonly float value;

		internal GUILayoutOption(Kind kind, float value) {
			this.kind = kind;
			this.value = value;
		}
	}

	/// <summary>Automatic layout: controls are stacked along the current group's direction at their natural sizes.</summary>
	public static class GUILayout {
		private sealed class Group {
			internal Vector2 origin;
			internal Vector2 cursor;
			internal bool horizontal;
			internal Vector2 size;
		}

		private static readonly Stack<Group> groups = new Stack<Group>();

		internal static void Reset() {
			groups.Clear();
			groups.Push(new Group { origin = Vector2.zero, cursor = Vector2.zero, horizontal = false });
		}

		private static Group Current {
			get {
				if(groups.Count == 0) {
					Reset();
				}
				return groups.Peek();
			}
		}

		private static Rect Next(Vector2 size, GUILayoutOption[] options) {
			foreach(GUILayoutOption o in options ?? new GUILayoutOption[0]) {
				switch(o.kind) {
				case GUILayoutOption.Kind.Width: size.x = o.value; break;
				case GUILayoutOption.Kind.Height: size.y = o.value; break;
				}
			}
			Group g = Current;
			Rect r = new Rect(g.origin + g.cursor, size);
			Advance(g, size);
			return r;
		}

		private static void Advance(Group g, Vector2 size) {
			if(g.horizontal) {
				g.cursor.x += size.x;
				g.size = new Vector2(g.cursor.x, Mathf.Max(g.size.y, size.y));
			} else {
				g.cursor.y += size.y;
				g.size = new Vector2(Mathf.Max(g.size.x, size.x), g.cursor.y);
			}
		}

		public static GUILayoutOption Width(float width) { return new GUILayoutOption(GUILayoutOption.Kind.Width, width); }
		public static GUILayoutOption Height(float height) { return new GUILayoutOption(GUILayoutOption.Kind.Height, height); }

		private static void Begin(bool horizontal, GUILayoutOption[] options) {
			Group parent = Current;
			// Style and options are ignored, so a group's size comes only from what it holds and a
			// Width or Height option on a Begin call has no effect, unlike Unity.
			Group g = new Group { origin = parent.origin + parent.cursor, horizontal = horizontal };
			groups.Push(g);
		}

		private static void End() {
			if(groups.Count <= 1) {
				Debug.LogError("GUILayout: End called without a matching Begin");
				return;
			}
			Group g = groups.Pop();
			Advance(Current, g.size);
		}

		public static void BeginHorizontal(params GUILayoutOption[] options) { Begin(true, options); }
		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { Begin(true, options); }
		public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) { Begin(true, options); }
		public static void EndHorizontal() { End(); }
		public static void BeginVertical(params GUILayoutOption[] options) { Begin(false, options); }
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { Begin(false, options); }
		public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { Begin(false, options); }
		public static void EndVertical() { End(); }

		public static void BeginArea(Rect screenRect) {
			// Only the rect's position is used; its width and height put no limit on the controls
			// inside, unlike Unity's areas.
			groups.Push(new Group { origin = screenRect.position, horizontal = false });
		}

		public static void BeginArea(Rect screenRect, GUIStyle style) {
			BeginArea(screenRect);
		}

		public static void BeginArea(Rect screenRect, string text) {
			BeginArea(screenRect);
		}

		public static void BeginArea(Rect screenRect, string text, GUIStyle style) {
			BeginArea(screenRect);
		}

		public static void EndArea() {
			if(groups.Count > 1) {
				groups.Pop();
			}
		}

		public static void Space(float pixels) {
			Group g = Current;
			Advance(g, g.horizontal ? new Vector2(pixels, 0f) : new Vector2(0f, pixels));
		}

		/// <summary>
		/// Takes no space: this layout stacks controls at their natural sizes and never hands out
		/// leftover room, unlike Unity, where flexible space grows to fill it.
		/// </summary>
		public static void FlexibleSpace() {
		}

		private static Vector2 SizeOf(GUIContent content, GUIStyle style) {
			Vector2 s = style.CalcSize(content);
			// Each control's margin is added in full, so two buttons with margins of 4 end up 8
			// apart here, while Unity's layout places neighbours by the larger of the two margins,
			// which gives 4.
			return new Vector2(s.x + style.margin.horizontal, s.y + style.margin.vertical);
		}

		public static void Label(string text, params GUILayoutOption[] options) { Label(new GUIContent(text), GUI.skin.label, options); }
		public static void Label(Texture image, params GUILayoutOption[] options) { Label(new GUIContent(image), GUI.skin.label, options); }
		public static void Label(GUIContent content, params GUILayoutOption[] options) { Label(content, GUI.skin.label, options); }
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Label(new GUIContent(text), style, options); }
		public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) { Label(new GUIContent(image), style, options); }

		public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) {
			GUI.Label(Next(SizeOf(content, style), options), content, style);
		}

		public static void Box(string text, params GUILayoutOption[] options) { Box(new GUIContent(text), GUI.skin.box, options); }
		public static void Box(Texture image, params GUILayoutOption[] options) { Box(new GUIContent(image), GUI.skin.box, options); }
		public static void Box(GUIContent content, params GUILayoutOption[] options) { Box(content, GUI.skin.box, options); }
		public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { Box(new GUIContent(text), style, options); }

		public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) {
			GUI.Box(Next(SizeOf(content, style), options), content, style);
		}

		public static bool Button(string text, params GUILayoutOption[] options) { return Button(new GUIContent(text), GUI.skin.button, options); }
		public static bool Button(Texture image, params GUILayoutOption[] options) { return Button(new GUIContent(image), GUI.skin.button, options); }
		public static bool Button(GUIContent content, params GUILayoutOption[] options) { return Button(content, GUI.skin.button, options); }
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(new GUIContent(text), style, options); }
		public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) { return Button(new GUIContent(image), style, options); }

		public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) {
			return GUI.Button(Next(SizeOf(content, style), options), content, style);
		}

		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return Toggle(value, new GUIContent(text), GUI.skin.toggle, options); }
		public static bool Toggle(bool value, Texture image, params GUILayoutOption[] options) { return Toggle(value, new GUIContent(image), GUI.skin.toggle, options); }
		public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) { return Toggle(value, content, GUI.skin.toggle, options); }
		public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return Toggle(value, new GUIContent(text), style, options); }
		public static bool Toggle(bool value, Texture image, GUIStyle style, params GUILayoutOption[] options) { return Toggle(value, new GUIContent(image), style, options); }

		public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) {
			return GUI.Toggle(Next(SizeOf(content, style), options), value, content, style);
		}

		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) {
			return HorizontalSlider(value, leftValue, rightValue, GUI.skin.horizontalSlider, GUI.skin.horizontalSliderThumb, options);
		}

		public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) {
			// The slider is 100 wide unless a Width option is given; in Unity it stretches across
			// the available width.
			Rect r = Next(new Vector2(100f, Mathf.Max(slider.fixedHeight, 12f)), options);
			return GUI.HorizontalSlider(r, value, leftValue, rightValue, slider, thumb);
		}
	}
}
