/*
 * Snapshots a Unity GUI event: Raw holds a copy made with Event's copy constructor, and the main
 * fields are also read out into read-only properties when the wrapper is built. Later changes to
 * the passed event don't alter these values.
 */
using UnityEngine;
using System;

namespace ui.common
{
	public class EventWrapper
	{
		public EventWrapper(Event raw)
		{
			Raw = new Event(raw);
			Type = raw.type;
			Position = raw.mousePosition;
			KeyCode = raw.keyCode;
			Modifiers = raw.modifiers;
			ClickCount = raw.clickCount;
			Character = raw.character;
		}

		public UnityEngine.Event Raw { get; private set; }
		public UnityEngine.EventType Type { get; private set; }
		public UnityEngine.Vector2 Position { get; private set; }
		public UnityEngine.KeyCode KeyCode { get; private set; }
		public UnityEngine.EventModifiers Modifiers { get; private set; }
		public int ClickCount { get; private set; }
		public char Character { get; private set; }

		/// <summary>
		/// Multi-line dump of the copied fields, without Raw, for logging.
		/// </summary>
		public override string ToString()
		{
			string result = "EventWrapper:";
			result += "\n  Type: " + Type;
			result += "\n  KeyCode: " + KeyCode;
			result += "\n  Position: " + Position;
			result += "\n  Modifiers: " + Modifiers;
			result += "\n  ClickCount: " + ClickCount;
			result += "\n  Character: " + Character;
			return result;
		}
	}
}
