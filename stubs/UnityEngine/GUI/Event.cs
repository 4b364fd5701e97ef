// Stand-in for the game engine's API: the immediate-mode GUI event (Event, EventType, EventModifiers).
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public enum EventType {
		MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
		DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15,
		ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21
	}

	[Flags]
	public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

	public class Event {
		private static readonly List<Event> popQueue = new List<Event>();
		private EventType eventType;

		public Event() {
		}

		public Event(Event other) {
			eventType = other.eventType;
			rawType = other.rawType;
			mousePosition = other.mousePosition;
			delta = other.delta;
			button = other.button;
			modifiers = other.modifiers;
			clickCount = other.clickCount;
			character = other.character;
			keyCode = other.keyCode;
			commandName = other.commandName;
		}

		public static Event current { get; set; }

		public EventType type {
			get { return eventType; }
			set {
				if(value != EventType.Used && value != EventType.Ignore) {
					rawType = value;
				}
				eventType = value;
			}
		}

		public EventType rawType { get; private set; }
		public Vector2 mousePosition { get; set; }
		public Vector2 delta { get; set; }
		public int button { get; set; }
		public EventModifiers modifiers { get; set; }
		public int clickCount { get; set; }
		public char character { get; set; }
		public KeyCode keyCode { get; set; }
		public string commandName { get; set; } = string.Empty;

		public bool shift {
			get { return (modifiers & EventModifiers.Shift) != 0; }
			set { modifiers = value ? modifiers | EventModifiers.Shift : modifiers & ~EventModifiers.Shift; }
		}

		public bool control {
			get { return (modifiers & EventModifiers.Control) != 0; }
			set { modifiers = value ? modifiers | EventModifiers.Control : modifiers & ~EventModifiers.Control; }
		}

		public bool alt {
			get { return (modifiers & EventModifiers.Alt) != 0; }
			set { modifiers = value ? modifiers | EventModifiers.Alt : modifiers & ~EventModifiers.Alt; }
		}

		public bool command {
			get { return (modifiers & EventModifiers.Command) != 0; }
			set { modifiers = value ? modifiers | EventModifiers.Command : modifiers & ~EventModifiers.Command; }
		}

		/// <summary>
		/// Caps lock and numeric can only be read here; Unity's Event lets both be set.
		/// </summary>
		public bool capsLock {
			get { return (modifiers & EventModifiers.CapsLock) != 0; }
		}

		public bool numeric {
			get { return (modifiers & EventModifiers.Numeric) != 0; }
		}

		public bool isMouse {
			get { return rawType == EventType.MouseDown || rawType == EventType.MouseUp || rawType == EventType.MouseMove || rawType == EventType.MouseDrag || rawType == EventType.ContextClick; }
		}

		public void Use() {
			if(eventType == EventType.Repaint || eventType == EventType.Layout) {
				return;
			}
			type = EventType.Used;
		}

		/// <summary>The event's type as seen by a control: events for another hot control are ignored.</summary>
		public EventType GetTypeForControl(int controlID) {
			if(GUIUtility.hotControl == 0 || GUIUtility.hotControl == controlID) {
				return eventType;
			}
			if(isMouse && eventType != EventType.MouseDown) {
				return EventType.Ignore;
			}
			return eventType;
		}

		// ---- the frame's event queue (read with PopEvent) ----

		internal static void SetFrameEvents(List<Event> events) {
			popQueue.Clear();
			foreach(Event e in events) {
				popQueue.Add(new Event(e));
			}
		}

		public static int GetEventCount() {
			return popQueue.Count;
		}

		/// <summary>Copies the next of this frame's input events into outEvent; false when none is left.</summary>
		public static bool PopEvent(Event outEvent) {
			if(popQueue.Count == 0) {
				return false;
			}
			Event e = popQueue[0];
			popQueue.RemoveAt(0);
			outEvent.type = e.rawType;
			outEvent.mousePosition = e.mousePosition;
			outEvent.delta = e.delta;
			outEvent.button = e.button;
			outEvent.modifiers = e.modifiers;
			outEvent.clickCount = e.clickCount;
			outEvent.character = e.character;
			outEvent.keyCode = e.keyCode;
			outEvent.commandName = e.commandName;
			return true;
		}

		public override string ToString() {
			return rawType == EventType.KeyDown || rawType == EventType.KeyUp ? "Event:" + type + " Character:" + (int)character + " Modifiers:" + modifiers + " KeyCode:" + keyCode
				: "Event:" + type + " " + mousePosition;
		}
	}
}
