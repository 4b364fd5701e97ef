// Stand-in for the GUI asset iGUI: the simple elements (label, outlined label, image, button, textarea, custom element base).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace iGUI
{
	public class iGUILabel : iGUIElement
	{
		public GUIStyle style = new GUIStyle();

		protected override void customDraw()
		{
			if (e.type != EventType.Repaint || style == null)
			{
				return;
			}
			Color old = GUI.contentColor;
			GUI.contentColor = drawColor(labelColor);
			style.Draw(rect, label, false, false, false, false);
			GUI.contentColor = old;
		}
	}

	/// <summary>A label whose text the asset draws outlined (drawn as a plain label here).</summary>
	public class iGUIOutlinedLabel : iGUILabel
	{
	}

	public class iGUIImage : iGUIElement
	{
		public Texture image;
		public ScaleMode scaleMode = ScaleMode.StretchToFill;

		protected override void customDraw()
		{
			if (e.type != EventType.Repaint || image == null)
			{
				return;
			}
			Color old = GUI.color;
			GUI.color = drawColor(backgroundColor);
			GUI.DrawTexture(getAbsoluteRectNonScaled(), image, scaleMode);
			GUI.color = old;
		}
	}

	/// <summary>A button: a press and release inside it (enabled, not passive) fires clickCallback and the onClick actions.</summary>
	public class iGUIButton : iGUIElement
	{
		/// <summary>The two states of a two-state button, as state indexes.</summary>
		public static class State
		{
			public const int Off = 0;
			public const int On = 1;
		}

		public GUIStyle style = new GUIStyle();
		public iGUIAction[] onClick = new iGUIAction[0];

		[NonSerialized, HideInInspector] public iGUIEventCallback clickCallback;

		[NonSerialized]
		private bool pressed;

		protected override void customDraw()
		{
			Event ev = e;
			switch (ev.type)
			{
				case EventType.MouseDown:
					if (acceptsInput() && rect.Contains(ev.mousePosition))
					{
						pressed = true;
						ev.Use();
					}
					break;
				case EventType.MouseUp:
					if (pressed)
					{
						pressed = false;
						if (acceptsInput() && rect.Contains(ev.mousePosition))
						{
							ev.Use();
							click();
						}
					}
					break;
				case EventType.Repaint:
					if (style != null)
					{
						Color old = GUI.color;
						GUI.color = drawColor(backgroundColor);
						style.Draw(rect, label, isMouseOver, pressed, false, false);
						GUI.color = old;
					}
					break;
			}
		}

		public override void refreshRect()
		{
			base.refreshRect();
			initActions(onClick);
		}

		/// <summary>What a click does: the callback, then each onClick action.</summary>
		public void click()
		{
			if (clickCallback != null)
			{
				clickCallback(this);
			}
			if (onClick == null)
			{
				return;
			}
			foreach (iGUIAction action in onClick)
			{
				if (action != null)
				{
					action.startActRoutine(this);
				}
			}
		}
	}

	/// <summary>A multi-line text field; typed characters edit value while it has the keyboard focus.</summary>
	public class iGUITextarea : iGUIElement
	{
		public string value = string.Empty;
		public GUIStyle style = new GUIStyle();

		[NonSerialized, HideInInspector] public iGUIEventCallback valueChangeCallback;

		[NonSerialized]
		private bool focused;

		public void setValue(string text)
		{
			if (value == text)
			{
				return;
			}
			value = text ?? string.Empty;
			if (valueChangeCallback != null)
			{
				valueChangeCallback(this);
			}
		}

		protected override void customDraw()
		{
			Event ev = e;
			switch (ev.type)
			{
				case EventType.MouseDown:
					focused = acceptsInput() && rect.Contains(ev.mousePosition);
					break;
				case EventType.KeyDown:
					if (!focused || !acceptsInput())
					{
						break;
					}
					if (ev.keyCode == KeyCode.Backspace)
					{
						if (value.Length > 0)
						{
							setValue(value.Substring(0, value.Length - 1));
						}
						ev.Use();
					}
					else if (ev.character != '\0')
					{
						setValue(value + ev.character);
						ev.Use();
					}
					break;
				case EventType.Repaint:
					if (style != null)
					{
						style.Draw(rect, new GUIContent(value), false, false, false, focused);
					}
					break;
			}
		}
	}

	/// <summary>The base the asset offers for elements that draw themselves: named events and action lists.</summary>
	public class iGUICustomElement : iGUIElement
	{
		/// <summary>The names of the events the element raises.</summary>
		[NonSerialized]
		protected List<string> eventNames = new List<string>();

		/// <summary>Called with the element and the event name whenever executeEvent raises one.</summary>
		[NonSerialized, HideInInspector] public Action<iGUIElement, string> eventCallback;

		public virtual List<string> getEventNames()
		{
			eventNames.Clear();
			return eventNames;
		}

		public override void refreshRect()
		{
			refreshOwnRect();
			afterInit();
		}

		protected virtual void afterInit()
		{
		}

		protected void executeActions(iGUIAction[] actions)
		{
			if (actions == null)
			{
				return;
			}
			foreach (iGUIAction action in actions)
			{
				if (action != null)
				{
					action.startActRoutine(this);
				}
			}
		}

		protected void executeEvent(string name)
		{
			if (eventCallback != null)
			{
				eventCallback(this, name);
			}
		}
	}
}
