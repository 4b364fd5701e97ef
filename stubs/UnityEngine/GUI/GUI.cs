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

		public int fontSize { get; set; }
		public bool dynamic { get { return true; } }
		public int lineHeight { get { return (int)TextMetrics.LineHeight(TextMetrics.Size(fontSize, null)); } }
		public string[] fontNames { get; set; } = new string[0];
		public Material material { get; set; }

		/// <summary>The stand-in's fonts draw every printable character.</summary>
		public bool HasCharacter(char c) {
			return c >= ' ' && !char.IsControl(c);
		}

		public static Font CreateDynamicFontFromOSFont(string fontname, int size) {
			return new Font(fontname) { fontSize = size };
		}

		public static string[] GetOSInstalledFontNames() {
			return new string[0];
		}

		public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) {
		}
	}

	[Serializable]
	public sealed class GUISettings {
		public bool doubleClickSelectsWord { get; set; } = true;
		public bool tripleClickSelectsLine { get; set; } = true;
		public Color cursorColor { get; set; } = Color.white;
		public float cursorFlashSpeed { get; set; } = -1f;
		public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f, 1f);
	}

	public sealed class GUISkin : Object {
		public GUISkin() {
			font = new Font("Arial");
			label = new GUIStyle { name = "label", wordWrap = true };
			button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
			box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4) };
			textField = new GUIStyle { name = "textfield", padding = new RectOffset(3, 3, 1, 2), margin = new RectOffset(4, 4, 2, 2), clipping = TextClipping.Clip };
			textArea = new GUIStyle(textField) { name = "textarea", wordWrap = true };
			toggle = new GUIStyle { name = "toggle", padding = new RectOffset(15, 0, 3, 0), margin = new RectOffset(4, 4, 4, 4) };
			window = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter, padding = new RectOffset(8, 8, 18, 8) };
			horizontalSlider = new GUIStyle { name = "horizontalslider", fixedHeight = 12f, margin = new RectOffset(4, 4, 4, 4) };
			horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb", fixedWidth = 12f, fixedHeight = 12f };
			verticalSlider = new GUIStyle { name = "verticalslider", fixedWidth = 12f, margin = new RectOffset(4, 4, 4, 4) };
			verticalSliderThumb = new GUIStyle { name = "verticalsliderthumb", fixedWidth = 12f, fixedHeight = 12f };
			horizontalScrollbar = new GUIStyle { name = "horizontalscrollbar", fixedHeight = 15f };
			verticalScrollbar = new GUIStyle { name = "verticalscrollbar", fixedWidth = 15f };
			scrollView = new GUIStyle { name = "scrollview" };
		}

		public Font font { get; set; }
		public GUIStyle label { get; set; }
		public GUIStyle button { get; set; }
		public GUIStyle box { get; set; }
		public GUIStyle textField { get; set; }
		public GUIStyle textArea { get; set; }
		public GUIStyle toggle { get; set; }
		public GUIStyle window { get; set; }
		public GUIStyle horizontalSlider { get; set; }
		public GUIStyle horizontalSliderThumb { get; set; }
		public GUIStyle verticalSlider { get; set; }
		public GUIStyle verticalSliderThumb { get; set; }
		public GUIStyle horizontalScrollbar { get; set; }
		public GUIStyle verticalScrollbar { get; set; }
		public GUIStyle scrollView { get; set; }
		public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
		public GUISettings settings { get; } = new GUISettings();

		private IEnumerable<GUIStyle> All() {
			return new[] { label, button, box, textField, textArea, toggle, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb, horizontalScrollbar, verticalScrollbar, scrollView };
		}

		public GUIStyle FindStyle(string styleName) {
			foreach(GUIStyle s in All()) {
				if(s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) {
					return s;
				}
			}
			foreach(GUIStyle s in customStyles ?? new GUIStyle[0]) {
				if(s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) {
					return s;
				}
			}
			return null;
		}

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
		public static bool hasModalWindow { get { return false; } }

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

		public static object QueryStateObject(Type t, int controlID) {
			object o;
			return stateObjects.TryGetValue(new KeyValuePair<Type, int>(t, controlID), out o) ? o : null;
		}

		public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) {
			return screenPoint - groupOffset;
		}

		public static Vector2 GUIToScreenPoint(Vector2 guiPoint) {
			return guiPoint + groupOffset;
		}

		public static Rect GUIToScreenRect(Rect guiRect) {
			return new Rect(guiRect.position + groupOffset, guiRect.size);
		}

		public static void ExitGUI() {
			throw new ExitGUIException();
		}

		public static void RotateAroundPivot(float angle, Vector2 pivotPoint) {
		}

		public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) {
		}
	}

	public sealed class ExitGUIException : Exception {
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
		public static Color backgroundColor { get; set; } = Color.white;
		public static Color contentColor { get; set; } = Color.white;
		public static bool enabled { get; set; } = true;
		public static bool changed { get; set; }
		public static int depth { get; set; }
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
		public static string tooltip { get; set; } = string.Empty;

		/// <summary>Called by the frame loop before each script's OnGUI: fresh control ids and state.</summary>
		internal static void BeginFrameFor(MonoBehaviour mb) {
			GUIUtility.nextControlId = 1 + (mb.GetInstanceID() & 0xFFFF) * 1000;
			color = Color.white;
			backgroundColor = Color.white;
			contentColor = Color.white;
			enabled = true;
			changed = false;
			depth = 0;
			matrix = Matrix4x4.identity;
			while(groups.Count > 0) {
				EndGroup();
			}
			GUILayout.Reset();
		}

		internal static bool MouseOver(Rect r) {
			Event e = Event.current;
			return e != null && r.Contains(e.mousePosition);
		}

		// ---- drawing (nothing is drawn) ----

		public static void DrawTexture(Rect position, Texture image) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
		public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
		public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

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

		public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) {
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
				float f = position.height > 0f ? Mathf.Clamp01((e.mousePosition.y - position.y) / position.height) : 0f;
				e.Use();
				float nv = topValue + (bottomValue - topValue) * f;
				if(nv != value) {
					changed = true;
				}
				return nv;
			}
			if(t == EventType.MouseUp && GUIUtility.hotControl == id) {
				GUIUtility.hotControl = 0;
				e.Use();
			}
			return value;
		}

		/// <summary>A single-line text field: typed characters and Backspace edit the text while it has keyboard focus.</summary>
		public static string TextField(Rect position, string text) {
			return TextField(position, text, -1, skin.textField);
		}

		public static string TextField(Rect position, string text, GUIStyle style) {
			return TextField(position, text, -1, style);
		}

		public static string TextField(Rect position, string text, int maxLength) {
			return TextField(position, text, maxLength, skin.textField);
		}

		public static string TextField(Rect position, string text, int maxLength, GUIStyle style) {
			int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
			Event e = Event.current;
			text = text ?? string.Empty;
			if(e == null || !enabled) {
				return text;
			}
			if(e.type == EventType.MouseDown) {
				if(position.Contains(e.mousePosition)) {
					GUIUtility.keyboardControl = id;
					e.Use();
				}
			} else if(e.type == EventType.KeyDown && GUIUtility.keyboardControl == id) {
				TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
				editor.text = text;
				editor.style = style;
				editor.multiline = false;
				editor.controlID = id;
				if(editor.HandleKeyEvent(e) || e.character != '\0' && e.character != '\n' && e.character != '\t' && editor.InsertChar(e.character)) {
					string t = editor.text;
					if(maxLength >= 0 && t.Length > maxLength) {
						t = t.Substring(0, maxLength);
					}
					e.Use();
					changed = true;
					return t;
				}
			}
			return text;
		}

		public static string TextArea(Rect position, string text) {
			return TextField(position, text, -1, skin.textArea);
		}

		public static string TextArea(Rect position, string text, GUIStyle style) {
			return TextField(position, text, -1, style);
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

		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) {
			BeginGroup(position);
			GUIUtility.groupOffset -= scrollPosition;
			if(Event.current != null) {
				Event.current.mousePosition += scrollPosition;
			}
			scrollViews.Push(scrollPosition);
			return scrollPosition;
		}

		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) {
			return BeginScrollView(position, scrollPosition, viewRect);
		}

		private static readonly Stack<Vector2> scrollViews = new Stack<Vector2>();

		public static void EndScrollView() {
			Vector2 scroll = scrollViews.Count > 0 ? scrollViews.Pop() : Vector2.zero;
			GUIUtility.groupOffset += scroll;
			if(Event.current != null) {
				Event.current.mousePosition -= scroll;
			}
			EndGroup();
		}

		public delegate void WindowFunction(int id);

		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) {
			BeginGroup(clientRect);
			func(id);
			EndGroup();
			return clientRect;
		}

		public static void FocusControl(string name) {
		}

		public static void SetNextControlName(string name) {
		}

		public static string GetNameOfFocusedControl() {
			return string.Empty;
		}

		public static void DragWindow() {
		}

		public static void DragWindow(Rect position) {
		}

		public static void BringWindowToFront(int windowID) {
		}

		public static void FocusWindow(int windowID) {
		}
	}

	public sealed class GUILayoutOption {
		internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }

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
				case GUILayoutOption.Kind.MinWidth: size.x = Mathf.Max(size.x, o.value); break;
				case GUILayoutOption.Kind.MaxWidth: size.x = Mathf.Min(size.x, o.value); break;
				case GUILayoutOption.Kind.MinHeight: size.y = Mathf.Max(size.y, o.value); break;
				case GUILayoutOption.Kind.MaxHeight: size.y = Mathf.Min(size.y, o.value); break;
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
		public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth); }
		public static GUILayoutOption MaxWidth(float maxWidth) { return new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth); }
		public static GUILayoutOption MinHeight(float minHeight) { return new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight); }
		public static GUILayoutOption MaxHeight(float maxHeight) { return new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, maxHeight); }
		public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f); }
		public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f); }

		private static void Begin(bool horizontal, GUILayoutOption[] options) {
			Group parent = Current;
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

		public static void FlexibleSpace() {
		}

		private static Vector2 SizeOf(GUIContent content, GUIStyle style) {
			Vector2 s = style.CalcSize(content);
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
			Rect r = Next(new Vector2(100f, Mathf.Max(slider.fixedHeight, 12f)), options);
			return GUI.HorizontalSlider(r, value, leftValue, rightValue, slider, thumb);
		}

		public static string TextField(string text, params GUILayoutOption[] options) {
			return TextField(text, GUI.skin.textField, options);
		}

		public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) {
			Rect r = Next(SizeOf(new GUIContent(text), style), options);
			return GUI.TextField(r, text, style);
		}
	}
}
