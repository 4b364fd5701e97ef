/*
 * Multiline text control where Enter ends editing: without Shift or Control it uses the event,
 * unfocuses the field and calls enterKeyCallback. With either modifier held the key goes on to
 * normal handling.
 */
using ui.common;
using UnityEngine;

namespace ui.text
{
	public class MultilineField : TextControl
	{
		protected override void Awake()
		{
			base.Awake();
			multiline = true;
		}

		protected override bool ProcessKeyDown(EventWrapper currentEvent)
		{
			if (!base.ProcessKeyDown(currentEvent))
				return false;

			if (currentEvent.KeyCode != KeyCode.Return && currentEvent.KeyCode != KeyCode.KeypadEnter)
				return true;

			var modifiers = currentEvent.Modifiers;
			if (modifiers.Has(EventModifiers.Shift) || modifiers.Has(EventModifiers.Control))
				return true;

			currentEvent.Raw.Use();
			unFocus();

			if(enterKeyCallback != null)
			   enterKeyCallback(this);

			// Returns false after handling Enter, just as when the base method declines the key.
			return false;
		}

	}
}
