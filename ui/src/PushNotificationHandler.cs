using UnityEngine;

/// <summary>
/// Abstract notification handler that manages the <see cref="PushNotification"/> handling.
/// </summary>
public abstract class PushNotificationHandler {
	/// <summary>
	/// The notification handler will only handle notifications that are accepted by this method.
	/// It should return true if the notification is valid for this handler.
	/// </summary>
	public abstract bool AcceptNotification(PushNotification notification);

	/// <summary>
	/// Implement the desired action associated with this notification.
	/// </summary>
	public abstract void HandleNotification(PushNotification notification);
}
