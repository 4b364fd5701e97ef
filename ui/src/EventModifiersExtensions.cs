using UnityEngine;

/// <summary>Hot-key modifier arithmetic (ui.common.Area): remove a modifier, compare two sets.</summary>
public static class EventModifiersExtensions
{
	public static EventModifiers Remove(this EventModifiers modifiers, EventModifiers removed)
	{
		return modifiers & ~removed;
	}

	/// <summary>True when both sets hold exactly the same modifiers.</summary>
	public static bool Is(this EventModifiers modifiers, EventModifiers other)
	{
		return modifiers == other;
	}
}
