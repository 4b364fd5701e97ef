using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Simple manager that will take care of forwarding push notifications to handlers.
/// </summary>
public class PushNotificationManager : MonoBehaviour {
    /// <summary>
    /// Collected from this GameObject only, so listeners must sit on the same object as the
    /// manager.
    /// </summary>
    PushNotificationListener[] notificationListeners;

    // Handlers are responsible for checking if the notification is valid to them or not.
    // Thus they should do a decent check to make sure no one handles the same notification
    readonly List<PushNotificationHandler> notificationHandlers = new List<PushNotificationHandler>();

    void Start() {
        Debug.Log(" IosNotificationListener Start");
        // Handlers are tried in the order they are added here.
        this.notificationHandlers.Add(new SelectMarkerNotificationHandler());
        notificationListeners = GetComponents<PushNotificationListener>();        

        // With no listeners nothing is subscribed and handlers never run.
        if (notificationListeners == null || notificationListeners.Length == 0) return;
        Debug.Log(" notificationListeners init");
        foreach(PushNotificationListener listener in notificationListeners) {
            if (listener != null) {
                listener.OnNotificationReceived += HandleNotification;
            }
        }
    }

    void HandleNotification(PushNotification notification) {
        Debug.Log("Notification Received");
        foreach(PushNotificationHandler handler in this.notificationHandlers) {
            if (handler != null && handler.AcceptNotification(notification)) {
                handler.HandleNotification(notification);
                // Only the first handler that accepts a notification handles it; later handlers
                // are skipped.
                break;
            }
        }
    }
}
