using UnityEngine;

/// <summary>
/// Abstract representation of the platform specific listener for push notifications.
/// Takes care of the platform specifics to
/// </summary>
public abstract class PushNotificationListener : MonoBehaviour {

    /// <summary>
    /// Event dispatched when a push notification is received.
    /// </summary>
    public System.Action<PushNotification> OnNotificationReceived = delegate {};
}
