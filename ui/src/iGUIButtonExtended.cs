using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

/// <summary>
/// Look of a button in each of its states (see iGUIButtonExtended).
/// </summary>
[Serializable]
public class ButtonStyle
{
	public Texture2D normal;
	public Texture2D hover;
	public Texture2D pushed;
	public Texture2D passive;
	public Color textColor = Color.white;
}

/// <summary>
/// The viewer's button on the iGUI custom element: a click (press and release inside it, while
/// enabled and neither passive nor blocked) raises clickCallback, the "Click" event and the onClick
/// actions; its style follows styleData.
/// </summary>
public class iGUIButtonExtended : iGUICustomElement
{
	public enum ButtonState
	{
		NormalState = 0,
		PushedState = 1,
		HoverState = 2,
		PassiveState = 3
	}

	public ButtonStyle styleData = new ButtonStyle();
	public GUIStyle style = new GUIStyle();
	public iGUIAction[] onClick = new iGUIAction[0];

	[NonSerialized, HideInInspector]
	public iGUIEventCallback clickCallback;

	[NonSerialized]
	public int id;

	[NonSerialized]
	private bool pressed;

	public bool Passive
	{
		get { return passive; }
		set { passive = value; }
	}

	public bool Blocked { get; set; }

	protected virtual void Awake()
	{
		UpdateStyle();
	}

	protected virtual void UpdateStyle()
	{
		UpdateStyle(styleData);
	}

	protected void UpdateStyle(ButtonStyle data)
	{
		if (data == null || style == null)
			return;
		style.normal.background = data.normal;
		style.hover.background = data.hover != null ? data.hover : data.normal;
		style.active.background = data.pushed != null ? data.pushed : data.normal;
		style.normal.textColor = data.textColor;
		style.hover.textColor = data.textColor;
		style.active.textColor = data.textColor;
	}

	public override List<string> getEventNames()
	{
		base.getEventNames();
		eventNames.Add("Click");
		return eventNames;
	}

	protected override void afterInit()
	{
		initActions(onClick);
	}

	/// <summary>
	/// Raises the named event; "Click" clicks the button.
	/// </summary>
	public void triggerEvent(string name)
	{
		if (name == "Click")
			click();
		else
			executeEvent(name);
	}

	protected override void customDraw()
	{
		Event ev = e;
		switch (ev.type)
		{
			case EventType.MouseDown:
				if (!Blocked && acceptsInput() && rect.Contains(ev.mousePosition))
				{
					pressed = true;
					ev.Use();
				}
				break;
			case EventType.MouseUp:
				if (pressed)
				{
					pressed = false;
					if (!Blocked && acceptsInput() && rect.Contains(ev.mousePosition))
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

	private void click()
	{
		if (clickCallback != null)
			clickCallback(this);
		executeEvent("Click");
		executeActions(onClick);
	}
}
