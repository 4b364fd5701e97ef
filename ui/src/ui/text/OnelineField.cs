/*
 * Single-line text control where Return or keypad Enter, with any modifiers, uses the event,
 * unfocuses the field and calls enterKeyCallback.
 */
using ui.common;
using UnityEngine;

namespace ui.text
{
	public class OnelineField : TextControl
	{
		protected override void Awake()
		{
			base.Awake();

			multiline = false;
		}

		protected override bool ProcessKeyDown(EventWrapper currentEvent)
		{
			if (!base.ProcessKeyDown(currentEvent))
				return false;

			if (currentEvent.KeyCode != KeyCode.Return && currentEvent.KeyCode != KeyCode.KeypadEnter)
				return true;

			currentEvent.Raw.Use();
			unFocus();

			if(enterKeyCallback != null)
			   enterKeyCallback(this);

			return false;
		}
	}
}
