/// <summary>
/// The input event bus: the input sources (InputSystem, TouchInput, the touch controls) send
/// messages (TouchEvent, MouseMove, ...) and the controllers subscribe to them by message type.
/// </summary>
public static class Events
{
	public delegate void EventDelegate<T>(T message);

	private static class Handlers<T>
	{
		public static EventDelegate<T> list;
	}

	public static void Subscribe<T>(EventDelegate<T> handler)
	{
		Handlers<T>.list += handler;
	}

	public static void Unsubscribe<T>(EventDelegate<T> handler)
	{
		Handlers<T>.list -= handler;
	}

	/// <summary>
	/// Hands the message to every subscriber at once.
	/// </summary>
	public static void CallSync<T>(T message)
	{
		var list = Handlers<T>.list;
		if (list != null)
			list(message);
	}
}
