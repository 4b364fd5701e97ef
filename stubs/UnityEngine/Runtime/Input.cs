// Stand-in for the game engine's API: Input, whose state a start program or a test sets (keys, mouse, axes, touches).
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

	public enum IMECompositionMode { Auto = 0, On = 1, Off = 2 }

	public enum LocationServiceStatus { Stopped = 0, Initializing = 1, Running = 2, Failed = 3 }

	public struct Touch {
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 deltaPosition { get; set; }
		public float deltaTime { get; set; }
		public int tapCount { get; set; }
		public TouchPhase phase { get; set; }
	}

	public struct LocationInfo {
		public float latitude { get; set; }
		public float longitude { get; set; }
		public float altitude { get; set; }
	}

	/// <summary>No location device: a start reports Failed.</summary>
	public class LocationService {
		public bool isEnabledByUser {
			get { return false; }
		}

		public LocationServiceStatus status { get; private set; }

		public LocationInfo lastData { get; private set; }

		public void Start(float desiredAccuracyInMeters, float updateDistanceInMeters) {
			status = LocationServiceStatus.Failed;
		}

		public void Stop() {
			status = LocationServiceStatus.Stopped;
		}
	}

	public static class Input {
		private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
		private static readonly HashSet<KeyCode> pendingDown = new HashSet<KeyCode>();
		private static readonly HashSet<KeyCode> pendingUp = new HashSet<KeyCode>();
		private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
		private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
		private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
		private static readonly HashSet<string> buttonsHeld = new HashSet<string>();
		private static readonly HashSet<string> buttonsPendingDown = new HashSet<string>();
		private static readonly HashSet<string> buttonsPendingUp = new HashSet<string>();
		private static readonly HashSet<string> buttonsDown = new HashSet<string>();
		private static readonly HashSet<string> buttonsUp = new HashSet<string>();
		private static readonly List<Event> events = new List<Event>();
		private static Vector3 mouse;
		private static Vector3 lastFrameMouse;
		private static Vector3 mouseDelta;
		private static Vector2 scrollDelta;
		private static Touch[] touchList = new Touch[0];
		private static int clickCount;
		private static float lastClickTime = -1f;
		private static int lastClickButton = -1;
		private static Vector3 lastClickPosition;

		/// <summary>In screen pixels from the bottom-left; moving it queues a MouseMove (or, with a button held, MouseDrag) GUI event.</summary>
		public static Vector3 mousePosition {
			get { return mouse; }
			set {
				if(mouse == value) {
					return;
				}
				Vector3 old = mouse;
				mouse = value;
				int button = HeldMouseButton();
				Event e = Queue(button >= 0 ? EventType.MouseDrag : EventType.MouseMove, KeyCode.None, Math.Max(0, button), '\0');
				e.delta = new Vector2(value.x - old.x, old.y - value.y);
			}
		}

		private static int HeldMouseButton() {
			for(int b = 0; b < 7; b++) {
				if(held.Contains(KeyCode.Mouse0 + b)) {
					return b;
				}
			}
			return -1;
		}

		/// <summary>The wheel movement of this frame (y up is positive); setting it queues a ScrollWheel GUI event.</summary>
		public static Vector2 mouseScrollDelta {
			get { return scrollDelta; }
			set {
				scrollDelta = value;
				if(value != Vector2.zero) {
					Event e = Queue(EventType.ScrollWheel, KeyCode.None, 0, '\0');
					e.delta = new Vector2(value.x, -value.y) * 3f;
				}
			}
		}

		public static IMECompositionMode imeCompositionMode { get; set; }

		public static string compositionString { get; set; } = string.Empty;

		public static LocationService location { get; } = new LocationService();

		public static Touch[] touches {
			get { return (Touch[])touchList.Clone(); }
		}

		public static int touchCount {
			get { return touchList.Length; }
		}

		/// <summary>Sets the touches the scripts see from now on.</summary>
		public static void SetTouches(params Touch[] value) {
			touchList = value ?? new Touch[0];
		}

		public static bool anyKeyDown {
			get { return down.Count > 0; }
		}

		public static bool GetKey(KeyCode key) {
			return held.Contains(key);
		}

		public static bool GetKeyDown(KeyCode key) {
			return down.Contains(key);
		}

		public static bool GetKeyUp(KeyCode key) {
			return up.Contains(key);
		}

		public static bool GetMouseButton(int button) {
			return GetKey(KeyCode.Mouse0 + button);
		}

		public static bool GetMouseButtonDown(int button) {
			return GetKeyDown(KeyCode.Mouse0 + button);
		}

		public static bool GetMouseButtonUp(int button) {
			return GetKeyUp(KeyCode.Mouse0 + button);
		}

		public static float GetAxis(string axisName) {
			float v;
			if(axes.TryGetValue(axisName, out v)) {
				return v;
			}
			switch(axisName) {
			case "Mouse X":
				return mouseDelta.x * 0.1f;
			case "Mouse Y":
				return mouseDelta.y * 0.1f;
			case "Mouse ScrollWheel":
				return mouseScrollDelta.y * 0.1f;
			}
			KeyCode[][] keys;
			if(keyAxes.TryGetValue(axisName, out keys)) {
				// Keys give -1, 0 or 1 at once in this stub, unlike Unity, which moves keyboard
				// axes toward their target over several frames by their sensitivity and gravity
				// settings.
				return (AnyKey(keys[1], held) ? 1f : 0f) - (AnyKey(keys[0], held) ? 1f : 0f);
			}
			// An axis that is neither set nor listed gives 0 here, unlike Unity, which throws an
			// ArgumentException for an axis the input manager does not define.
			return 0f;
		}

		/// <summary>
		/// The input manager's axes and buttons that keys drive (negative keys, positive keys): the engine's defaults
		/// (Horizontal, Vertical, Jump) and the viewer's own (Along: forward and back; Up and Down: fly up and down).
		/// </summary>
		private static readonly Dictionary<string, KeyCode[][]> keyAxes = new Dictionary<string, KeyCode[][]> {
			{ "Horizontal", new[] { new[] { KeyCode.LeftArrow, KeyCode.A }, new[] { KeyCode.RightArrow, KeyCode.D } } },
			{ "Vertical", new[] { new[] { KeyCode.DownArrow, KeyCode.S }, new[] { KeyCode.UpArrow, KeyCode.W } } },
			{ "Along", new[] { new[] { KeyCode.DownArrow, KeyCode.S }, new[] { KeyCode.UpArrow, KeyCode.W } } },
			{ "Jump", new[] { new KeyCode[0], new[] { KeyCode.Space } } },
			{ "Up", new[] { new KeyCode[0], new[] { KeyCode.E } } },
			{ "Down", new[] { new KeyCode[0], new[] { KeyCode.Q } } },
		};

		private static bool AnyKey(KeyCode[] keys, HashSet<KeyCode> set) {
			foreach(KeyCode k in keys) {
				if(set.Contains(k)) {
					return true;
				}
			}
			return false;
		}

		private static bool ButtonKey(string buttonName, HashSet<KeyCode> set) {
			KeyCode[][] keys;
			return keyAxes.TryGetValue(buttonName, out keys) && (AnyKey(keys[0], set) || AnyKey(keys[1], set));
		}

		public static float GetAxisRaw(string axisName) {
			float v = GetAxis(axisName);
			// Any value is reduced to its sign, so an axis set to 0.3 reads 1; in Unity, a
			// joystick's raw axis keeps values between -1 and 1.
			return v > 0f ? 1f : v < 0f ? -1f : 0f;
		}

		/// <summary>No joysticks are connected.</summary>
		public static string[] GetJoystickNames() {
			return new string[0];
		}

		public static bool GetButton(string buttonName) {
			// A name that was never set and that no key drives gives false in this stub, unlike
			// Unity, which throws for a button the input manager does not define.
			return buttonsHeld.Contains(buttonName) || ButtonKey(buttonName, held);
		}

		public static bool GetButtonDown(string buttonName) {
			return buttonsDown.Contains(buttonName) || ButtonKey(buttonName, down);
		}

		public static bool GetButtonUp(string buttonName) {
			return buttonsUp.Contains(buttonName) || ButtonKey(buttonName, up);
		}

		// ---- feeding input (start program, tests) ----

		/// <summary>Presses or releases a key (or a mouse button, KeyCode.Mouse0..); GetKeyDown/Up report it in the next frame, OnGUI gets the event.</summary>
		public static void SetKey(KeyCode key, bool pressed) {
			if(pressed == held.Contains(key)) {
				return;
			}
			if(pressed) {
				held.Add(key);
				pendingDown.Add(key);
			} else {
				held.Remove(key);
				pendingUp.Add(key);
			}
			if(key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) {
				int button = key - KeyCode.Mouse0;
				Event e = Queue(pressed ? EventType.MouseDown : EventType.MouseUp, KeyCode.None, button, '\0');
				if(pressed) {
					float now = Time.realtimeSinceStartup;
					bool repeat = button == lastClickButton && now - lastClickTime < 0.3f && (mouse - lastClickPosition).sqrMagnitude < 16f;
					clickCount = repeat ? clickCount + 1 : 1;
					lastClickTime = now;
					lastClickButton = button;
					lastClickPosition = mouse;
				}
				e.clickCount = clickCount;
			} else {
				Queue(pressed ? EventType.KeyDown : EventType.KeyUp, key, 0, '\0');
			}
		}

		public static void SetMouseButton(int button, bool pressed) {
			SetKey(KeyCode.Mouse0 + button, pressed);
		}

		/// <summary>Types text: KeyDown events carrying the characters, for the next frame's OnGUI and input fields.</summary>
		public static void TypeText(string text) {
			foreach(char ch in text) {
				Queue(EventType.KeyDown, KeyCode.None, 0, ch);
			}
		}

		/// <summary>Sets a virtual axis (e.g. "Horizontal", "Mouse X"); null clears it.</summary>
		public static void SetAxis(string axisName, float? value) {
			if(value.HasValue) {
				axes[axisName] = value.Value;
			} else {
				axes.Remove(axisName);
			}
		}

		public static void SetButton(string buttonName, bool pressed) {
			if(pressed == buttonsHeld.Contains(buttonName)) {
				return;
			}
			if(pressed) {
				buttonsHeld.Add(buttonName);
				buttonsPendingDown.Add(buttonName);
			} else {
				buttonsHeld.Remove(buttonName);
				buttonsPendingUp.Add(buttonName);
			}
		}

		/// <summary>Queues a GUI event for the next frame's OnGUI calls.</summary>
		public static void QueueEvent(Event e) {
			events.Add(e);
		}

		private static Event Queue(EventType type, KeyCode key, int button, char character) {
			Event e = new Event();
			e.type = type;
			e.keyCode = key;
			e.button = button;
			e.character = character;
			e.mousePosition = new Vector2(mouse.x, Screen.height - mouse.y);
			e.modifiers = CurrentModifiers();
			e.clickCount = 1;
			events.Add(e);
			return e;
		}

		private static EventModifiers CurrentModifiers() {
			EventModifiers m = EventModifiers.None;
			if(GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift)) {
				m |= EventModifiers.Shift;
			}
			if(GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl)) {
				m |= EventModifiers.Control;
			}
			if(GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt) || GetKey(KeyCode.AltGr)) {
				m |= EventModifiers.Alt;
			}
			if(GetKey(KeyCode.LeftCommand) || GetKey(KeyCode.RightCommand)) {
				m |= EventModifiers.Command;
			}
			return m;
		}

		internal static List<Event> TakeEvents() {
			List<Event> taken = new List<Event>(events);
			events.Clear();
			return taken;
		}

		internal static void BeginFrame() {
			Swap(pendingDown, down);
			Swap(pendingUp, up);
			buttonsDown.Clear();
			buttonsDown.UnionWith(buttonsPendingDown);
			buttonsPendingDown.Clear();
			buttonsUp.Clear();
			buttonsUp.UnionWith(buttonsPendingUp);
			buttonsPendingUp.Clear();
			mouseDelta = mouse - lastFrameMouse;
			lastFrameMouse = mouse;
		}

		private static void Swap(HashSet<KeyCode> pending, HashSet<KeyCode> current) {
			current.Clear();
			current.UnionWith(pending);
			pending.Clear();
		}

		internal static void EndFrame() {
			down.Clear();
			up.Clear();
			scrollDelta = Vector2.zero;
		}
	}
}
